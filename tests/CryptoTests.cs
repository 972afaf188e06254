using System.IO;
using System.Linq;
using System.Text;
using Meltara.CloudMounter.Mounter.Crypto;
using Xunit;

public class CryptoTests
{
	static readonly Crypto crypto = new Crypto("secret");

	// Clouds and file systems may hand a listed name back in another case.
	[Fact]
	public void EncodedNameDecodesAfterCaseChange()
	{
		var encoded = Crypto_Helpers.EncodeName(crypto, "Отчёт 2024.docx");
		Assert.Matches("^[a-z2-7]+$", encoded);
		Assert.Equal("Отчёт 2024.docx", Crypto_Helpers.DecodeName(crypto, encoded.ToUpperInvariant()));
	}

	// Unlock reads the names flag back through the verifier, for either flag, and only with the right password.
	[Fact]
	public void VerifierGivesFlagAndRefusesWrongPassword()
	{
		var other = new Crypto("Secret");
		foreach (var encryptNames in new[] { true, false })
		{
			var signature = new MemoryStream();
			crypto.MakeSignature("hint", encryptNames).CopyTo(signature);
			var verifier = new PasswordVerifier(signature.ToArray());
			Assert.Equal("hint", verifier.Hint);
			Assert.Equal(encryptNames, verifier.AreFilenamesEncrypted(crypto));
			Assert.Throws<InvalidPasswordException>(() => verifier.AreFilenamesEncrypted(other));
		}
	}

	// A resized encrypted file keeps its content: a cut block still decrypts to its plain prefix.
	[Fact]
	public void CutBlockDecryptsToPrefix()
	{
		var plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("plain text ", 100)));
		var encrypted = crypto.Transform(new MemoryStream(plain), encrypt: true, predicate: ms => ms.ToArray());
		Assert.Equal(plain.Length, encrypted.Length);
		Assert.NotEqual(plain, encrypted);
		var cut = crypto.Transform(new MemoryStream(encrypted, 0, 333), encrypt: false, predicate: ms => ms.ToArray());
		Assert.Equal(plain.Take(333), cut);
	}
}
