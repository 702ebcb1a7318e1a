/*
 * Stores license names encrypted in a table and decrypts them on demand with Triple DES keyed by
 * an MD5 hash of SSTName. Boxing and Unboxing are inverse operations. Each Property getter
 * decrypts one table entry anew on every read, and MmsClm reads these getters as feature and
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

public class SSTCryptographer
{
    private string _sstName = "MMSProgram";

    Dictionary<int, string> StringProperties = new Dictionary<int, string>()
        {
            { 0, "" },
            { 1, "OoMzPI3tC6QokejM9d8fSTQ0gsXEfJ3K" },
            { 2, "OoMzPI3tC6SMLKeEkfyatjhJfQIak/sJ" },
            { 3, "OoMzPI3tC6SDzL8J3YVDSmy57bc6S0YE" },
            { 4, "OoMzPI3tC6RDtcWrC3vKDxMLSUovYYjl/hwOErnk1gA=" }, // User ClmFeature
            { 5, "5YGMvUMzv/yw8cdJEWAvcw==" } // float seat
        };

    public SSTCryptographer()
    {
    }

    /// <summary>
    /// Hashes the ASCII key with MD5 into a 16-byte Triple DES key, encrypts the ASCII text in ECB
    /// mode and returns Base64. Errors are not thrown; the method instead returns text starting
    /// with "Wrong Input. ", which callers can tell apart from ciphertext only by that prefix.
    /// </summary>
    public string Boxing(string strToBoxing, string strKey)
    {
        try
        {
            TripleDESCryptoServiceProvider descsp = new TripleDESCryptoServiceProvider();

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] byteHash, byteBuff;

            string strTempKey = strKey;
            byteHash = md5.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(strTempKey));
            md5 = null;
            descsp.Key = byteHash;
            descsp.Mode = System.Security.Cryptography.CipherMode.ECB;

            byteBuff = System.Text.ASCIIEncoding.ASCII.GetBytes(strToBoxing);
            return Convert.ToBase64String(descsp.CreateEncryptor().TransformFinalBlock(byteBuff, 0, byteBuff.Length));
        }
        catch (Exception ex)
        {
            return "Wrong Input. " + ex.Message;
        }
    }

    /// <summary>
    /// Reverses Boxing with the same key derivation; bad Base64 or a failed decryption gives the
    /// "Wrong Input. " text instead of an exception.
    /// </summary>
    string Unboxing(string strToBoxing, string strKey)
    {
        try
        {
            TripleDESCryptoServiceProvider descsp = new TripleDESCryptoServiceProvider();

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] byteHash, byteBuff;

            string strTempKey = strKey;
            byteHash = md5.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(strTempKey));
            md5 = null;
            descsp.Key = byteHash;
            descsp.Mode = System.Security.Cryptography.CipherMode.ECB;

            byteBuff = Convert.FromBase64String(strToBoxing);
            string strDecriptText = System.Text.ASCIIEncoding.ASCII.GetString(descsp.CreateDecryptor().TransformFinalBlock(byteBuff, 0, byteBuff.Length));
            descsp = null;
            return strDecriptText;
        }
        catch (Exception ex)
        {
            return "Wrong Input. " + ex.Message;
        }
    }

    public string SSTName
    {
        // Uses _sstName unless it has been set to null or empty, in which case it falls back to
        // decrypting table entry 0.
        get { return string.IsNullOrEmpty(_sstName) ? Unboxing(StringProperties[0], "MMSProgram") : _sstName; }
        set { _sstName = value; }
    }
    /// <summary>
    /// Each getter decrypts its entry with SSTName as the key, so changing SSTName changes every
    /// result.
    /// </summary>
    public string Property1
    {
        get { return Unboxing(StringProperties[1], SSTName); }
    }
    public string Property2
    {
        get { return Unboxing(StringProperties[2], SSTName); }
    }
    public string Property3
    {
        get { return Unboxing(StringProperties[3], SSTName); }
    }
    public string Property4
    {
        get { return Unboxing(StringProperties[4], SSTName); }
    }
    public string Property5
    {
        get { return Unboxing(StringProperties[5], SSTName); }
    }
}
