// Stand-in for ECDsa, whose Create() Mono lacks: it verifies through BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace InstallLoV;

/// <summary>
/// Public keys only; .NET also imports private keys.
/// </summary>
class ECDsa:IDisposable{ECPublicKeyParameters key;
 internal static ECDsa Create()=>new();
 internal int KeySize=>key.Parameters.Curve.FieldSize;
 internal void ImportFromPem(string pem)=>key=(ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(pem.Replace("-----BEGIN PUBLIC KEY-----","").Replace("-----END PUBLIC KEY-----","")));
 internal bool VerifyData(byte[] data,byte[] signature,HashAlgorithmName hash){var signer=SignerUtilities.GetSigner(hash.Name+"withPLAIN-ECDSA");signer.Init(false,key);signer.BlockUpdate(data,0,data.Length);return signer.VerifySignature(signature);}
 public void Dispose(){}
}
