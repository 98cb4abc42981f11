/*
 * Downloads a signed manifest over HTTPS and checks its ECDSA signature against a PEM public key
 * entered in a small Windows Forms window. It then validates the manifest's paths and hashes. Each
 * listed file is downloaded into a sibling .legacy-part file, checked for size and SHA-256, and
 * moved over its target. The window shows progress as the percentage of files done, then the
 * installed version or the error message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace InstallLoV;

record Package(string Version,string BaseUrl,Entry[] Files){internal static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 internal static Uri Https(string value){if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length!=0||u.Fragment.Length!=0)throw new InvalidDataException("Informe uma URL HTTPS válida.");return u;}
 internal Uri FileUrl(Entry file)=>new(Https(BaseUrl),string.Join('/',file.Path.Split('/').Select(Uri.EscapeDataString)));
 internal void Validate(){if(string.IsNullOrWhiteSpace(Version)||!BaseUrl.EndsWith('/')||Https(BaseUrl).Query.Length!=0||Files.Length is < 1 or > 20000)throw new InvalidDataException("Manifesto inválido.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 // Path segments must be usable Windows file names, and paths are unique ignoring case. The
 // .legacy-part suffix is refused because it is the download's temporary name.
 foreach(var f in Files){if(f.Path.Split('/').Any(p=>p is ""or"."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Reserved(p))||!names.Add(f.Path)||f.Size<0||f.Sha256.Length!=64||!f.Sha256.All(Uri.IsHexDigit)||f.Path.EndsWith(".legacy-part",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Caminho duplicado ou inválido no manifesto.");}
 if(!names.Contains("Legacy.exe")||!names.Contains("DATA.INI"))throw new InvalidDataException("O pacote precisa incluir Legacy.exe e DATA.INI.");
 // Each parent folder of a path must not also be a listed file: "a/b" together with "a/b/c.txt"
 // throws.
 foreach(var f in Files){var index=f.Path.LastIndexOf('/');while(index>=0){if(names.Contains(f.Path[..index]))throw new InvalidDataException("Conflito entre arquivo e pasta.");index=f.Path.LastIndexOf('/',index-1);}}}
 /// <summary>
 /// Only the part before the first dot counts, so "nul.txt" and "COM1.log" are reserved.
 /// </summary>
 static bool Reserved(string p){var device=p.Split('.')[0].TrimEnd().ToUpperInvariant();return device is "CON"or"PRN"or"AUX"or"NUL"||(device.Length==4&&(device.StartsWith("COM")||device.StartsWith("LPT"))&&"123456789¹²³".Contains(device[3]));}
 internal static Package Verify(byte[] bytes,string publicKey){var signed=JsonSerializer.Deserialize<SignedPackage>(bytes,Json)??throw new InvalidDataException("Manifesto vazio.");using var key=ECDsa.Create();key.ImportFromPem(publicKey);
 // Only a 256-bit key is accepted, and the payload bytes are parsed only after the signature over
 // them verifies.
 if(key.KeySize!=256||!key.VerifyData(signed.Payload,signed.Signature,HashAlgorithmName.SHA256))throw new InvalidDataException("Assinatura do manifesto inválida.");
 var package=JsonSerializer.Deserialize<Package>(signed.Payload,Json)??throw new InvalidDataException("Manifesto vazio.");package.Validate();return package;}
}
record SignedPackage(byte[] Payload,byte[] Signature);
record InstallSettings(string ManifestUrl,string PublicKey);
record Entry(string Path,long Size,string Sha256);

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

static class Program
{
 [STAThread]
 static void Main(){ApplicationConfiguration.Initialize();var panel=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown};
 // Local helpers that size each control to 460 pixels and stack it in the top-down panel.
 T Add<T>(T control)where T:Control{control.Width=460;panel.Controls.Add(control);return control;}
 TextBox Box(string caption){Add(new Label{Text=caption});return Add(new TextBox());}
 var url=Box("URL do manifesto");var key=Box("Chave pública (PEM)");key.Multiline=true;key.Height=120;var folder=Box("Pasta de instalação");folder.Text=Environment.CurrentDirectory;var button=Add(new Button{Text="Instalar"});var bar=Add(new ProgressBar());var status=Add(new Label{Height=60});
 // The button stays disabled while one install runs; any exception's message replaces the status
 // text.
 button.Click+=async(_,_)=>{button.Enabled=false;try{status.Text=$"Versão {(await Install(new(),new(url.Text,key.Text),folder.Text,new Progress<int>(v=>bar.Value=v))).Version} instalada.";}catch(Exception e){status.Text=e.Message;}button.Enabled=true;};
 Application.Run(new Form{Text="Instalador",AutoSize=true,Controls={panel}});}
 /// <summary>
 /// Progress is the integer share of files finished: with 3 files it reports 33, 66, then 100.
 /// </summary>
 internal static async Task<Package> Install(HttpClient http,InstallSettings settings,string folder,IProgress<int> progress){var package=Package.Verify(await http.GetByteArrayAsync(Package.Https(settings.ManifestUrl)),settings.PublicKey);var done=0;
 foreach(var file in package.Files){var target=Path.Combine(folder,file.Path);var part=target+".legacy-part";Directory.CreateDirectory(Path.GetDirectoryName(target));
  using(var output=File.Create(part))using(var input=await http.GetStreamAsync(package.FileUrl(file)))await input.CopyToAsync(output);
  // Convert.ToHexString yields uppercase, so the manifest hash is uppercased before the
  // comparison.
  using(var input=File.OpenRead(part))if(input.Length!=file.Size||Convert.ToHexString(SHA256.HashData(input))!=file.Sha256.ToUpperInvariant())throw new InvalidDataException($"Arquivo corrompido: {file.Path}");
  // The target is overwritten only after the downloaded copy has passed both checks.
  File.Move(part,target,true);progress.Report(++done*100/package.Files.Length);}
 return package;}
}
