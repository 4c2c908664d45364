/*
 * Holds two compile-time constants: the address of a JSON release manifest and an RSA public key.
 */
namespace LLHTester
{
 internal static class ReleaseTrust
 {
  /// <summary>
  /// An absolute HTTPS address that ends in a .json file name.
  /// </summary>
  internal const string ManifestUrl="https://updates.example/releases/windows-tester/release.json";
  /// <summary>
  /// Holds a public key only, in the RSAKeyValue XML layout that RSA.FromXmlString reads, with the
  /// modulus and exponent in Base64 and no private-key parts.
  /// </summary>
  internal const string PublicKeyXml="<RSAKeyValue><Modulus>toPOHclIjfslr/zqhONL0UmTXPz5pTzmGCpbfKyNeVIEuInFxI1BC4BP9ULtBJxvrgT1NBy6U5Xq7fhqL37D9aaIwTQpLQRJ1Btug6Vv0wfwS8XmINb9jLK0s4fRK6ofIRlHfMhkIIunwWI1vL0suQdMWyXcTPx8vPxjOBX+tJrI/07UNOVqEatf3/DXGmf+s/jF6fH46kTr+UmtZwF5dFoDKnsR6jixbfUT63wUSslTMb9mLUHqez8WovkO1pG/JxL9HcVWAMPbB6xkqZfRhjPukSeXgKEZf+Z2Sh980egKRx1eiqFVEUxy7Tj5hpIIWxgi3AxKq4R+oQEqTwf/lYrwZleU/2n+ivDPhoHugj9j4WKxbCRjvIPTguX7nQAMNrl3Q6RQuguQwqrUN5GVx6SQceulRMcIjLbQj0ZChfMhvhIRaJMz+kJVwkijiRCyR3p8F0s3VQ2i7mPFCZ3+OdaS5bCkEuxq5v1pUpKxoRSR2rM5j6w3aPq/1NX9fam5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
}
