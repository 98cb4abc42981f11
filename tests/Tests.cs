/*
 * Checks that Package.Validate throws InvalidDataException for bad manifests, and that
 * Program.Install fetches a signed manifest and its files through an in-memory HTTP handler and
 * writes them into a temporary folder. The install test signs the manifest with a freshly
 * generated 256-bit EC key and passes its PEM public key to Install.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace InstallLoV;

public class Tests
{
 const string U="https://h/p/",Ok="Legacy.exe|DATA.INI";
 [Theory]
 [InlineData(Ok,"http://h/p/")][InlineData(Ok,"https://h/p")][InlineData(Ok+"|nul.txt")][InlineData(Ok+"|COM1 .log")][InlineData(Ok+"|data.ini")]
 [InlineData(Ok+"|Legacy.exe/a")][InlineData(Ok+"|a/../b")][InlineData(Ok+"|a.legacy-part")][InlineData("DATA.INI")]
 public void Validate_rejects_each_rule(string paths,string baseUrl=U)=>Assert.Throws<InvalidDataException>(()=>new Package("1",baseUrl,[..paths.Split('|').Select(p=>new Entry(p,0,new string('0',64)))]).Validate());

 /// <summary>
 /// A URI that was not served throws KeyNotFoundException.
 /// </summary>
 class Server(Dictionary<string,byte[]> served):HttpMessageHandler{protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)=>Task.FromResult(new HttpResponseMessage{Content=new ByteArrayContent(served[request.RequestUri.AbsoluteUri])});}

 [Fact]
 public async Task Install_places_each_checked_file(){
  // The keys are escaped, but the manifest holds unescaped names, so the space and # are found
  // only if Install escapes them in the URLs it requests.
  var files=new Dictionary<string,byte[]>{["Legacy.exe"]=[1],["DATA.INI"]=[2],["Meus%20Dados/a%23b.txt"]=[3,4]};
  var payload=JsonSerializer.SerializeToUtf8Bytes(new Package("1.2",U,[..files.Select(f=>new Entry(Uri.UnescapeDataString(f.Key),f.Value.Length,BitConverter.ToString(DigestUtilities.CalculateDigest("SHA256",f.Value)).Replace("-","")))]),Package.Json);
  var generator=GeneratorUtilities.GetKeyPairGenerator("EC");generator.Init(new KeyGenerationParameters(new SecureRandom(),256));var keys=generator.GenerateKeyPair();
  var signer=SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");signer.Init(true,keys.Private);signer.BlockUpdate(payload,0,payload.Length);var signature=signer.GenerateSignature();
  var pem=$"-----BEGIN PUBLIC KEY-----{Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keys.Public).GetEncoded())}-----END PUBLIC KEY-----";
  var served=files.ToDictionary(f=>U+f.Key,f=>f.Value);var folder=Path.GetTempPath()+Guid.NewGuid();
  // Re-serializes on each call, so later changes to payload are served.
  async Task<string> Install(){served[U]=JsonSerializer.SerializeToUtf8Bytes(new SignedPackage(payload,signature),Package.Json);try{return (await Program.Install(new(new Server(served)),new(U,pem),folder,new Progress<int>())).Version;}catch(InvalidDataException e){return e.Message;}}
  Assert.Equal("1.2",await Install());
  foreach(var f in files)Assert.Equal(f.Value,File.ReadAllBytes(Path.Combine(folder,Uri.UnescapeDataString(f.Key))));
  // Changing the served bytes without changing the manifest makes only this file's hash check
  // fail.
  served[U+"DATA.INI"]=[5];Assert.Equal("Arquivo corrompido: DATA.INI",await Install());
  // Flipping a bit of the payload after signing makes the signature check fail.
  payload[3]^=1;Assert.Equal("Assinatura do manifesto inválida.",await Install());}
}
