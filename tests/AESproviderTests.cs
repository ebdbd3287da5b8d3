/*
 * Checks the AES provider against openssl. Files made by "openssl enc -aes-256-cbc -md md5" must
 * decrypt back to the original bytes, and the key and IV the provider derives must equal the ones
 * openssl prints for the same salt. xUnit builds a new instance for each test, so every test gets
 * its own temporary folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AESlib;
using Xunit;

public class AESproviderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// These are 5000 bytes whose values wrap modulo 256 (i = 37 gives 259, stored as 3). 5000 is 8
    /// past a multiple of 16, so the last AES block carries padding.
    /// </summary>
    private readonly byte[] _plain = Enumerable.Range(0, 5000).Select(i => (byte) (i * 7)).ToArray();

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private string path(string name)
    {
        return Path.Combine(_dir, name);
    }

    private static string openssl(string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            // Standard output is read to its end before waiting, so openssl cannot stall on a full
            // pipe; a nonzero exit code fails the test.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    private string encrypt(string saltOption)
    {
        File.WriteAllBytes(path("plain"), _plain);
        openssl("enc -aes-256-cbc -md md5 " + saltOption + " -pass pass:PW -in " + path("plain") + " -out " + path("plain.enc"));
        return path("plain.enc");
    }

    [Fact]
    public void decryptsOpensslFileWhole()
    {
        new AESprovider(encrypt("-salt"), path("plain.out"), "PW").decrypt();

        Assert.Equal(_plain, File.ReadAllBytes(path("plain.out")));
    }

    [Fact]
    public void keyAndIvMatchOpenssl()
    {
        string encrypted = encrypt("-salt");
        // A salted openssl file starts with the eight bytes "Salted__" and then the eight-byte
        // salt, so bytes 8 to 15 are taken as hex.
        string salt = Convert.ToHexString(File.ReadAllBytes(encrypted), 8, 8);
        // With -P, openssl prints the key and IV it derives from the password and the given salt,
        // without encrypting anything.
        string printed = openssl("enc -aes-256-cbc -md md5 -S " + salt + " -pass pass:PW -P");

        AESprovider provider = new AESprovider(encrypted, path("plain.out"), "PW");

        Assert.Contains("key=" + provider.bytesToHexString(provider.key) + "\n", printed);
        Assert.Contains("iv =" + provider.bytesToHexString(provider.iv) + "\n", printed);
    }

    [Fact]
    public void wrongPasswordAndUnsaltedInputThrow()
    {
        // A fixed salt keeps the outcome repeatable: under a random one, a wrong key still gives
        // valid padding about once in 256 runs. With -S, openssl writes no header of its own.
        byte[] salt = Convert.FromHexString("0102030405060708");
        byte[] body = File.ReadAllBytes(encrypt("-S 0102030405060708"));
        File.WriteAllBytes(path("fixed.enc"), Encoding.ASCII.GetBytes("Salted__").Concat(salt).Concat(body).ToArray());
        AESprovider provider = new AESprovider(path("fixed.enc"), path("wrong.out"), "wrong");

        Exception e = Assert.Throws<Exception>(() => provider.decrypt());
        Assert.Equal("Decryption failed!", e.Message);
        Assert.False(File.Exists(path("wrong.out")));

        File.WriteAllText(path("plain.txt"), "not encrypted");
        // The header check runs in the constructor, so plain input throws before decrypt is ever
        // reached.
        e = Assert.Throws<Exception>(() => new AESprovider(path("plain.txt"), path("plain.out"), "PW"));
        Assert.Equal(path("plain.txt") + " is not a SALTED input file!", e.Message);
    }
}
