/*
 * Checks and applies a signed update. Verify checks an RSA SHA-256 PKCS#1 signature over the
 * metadata text, then pulls out product, version and expected hash. VerifyFile compares a file's
 * SHA-256 against that hash. Replace copies the download beside the installed file, verifies the
 * copy and swaps it in, keeping a backup. OwnExecutable and NormalVersion check a file's product
 * name and make versions comparable. Every failed check throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenveVex
{
    internal sealed class Release
    {
        internal string Version,Sha256;
    }
    internal static class UpdateCore
    {
        internal static string TextResource(string name)
        {
            using(StreamReader reader=new StreamReader(typeof(UpdateCore).Assembly.GetManifestResourceStream(name),Encoding.UTF8))return reader.ReadToEnd();
        }
        internal static Release Verify(string metadataText,string product,string publicKeyXml)
        {
            // Metadata is UTF-8 key=value lines; the last line, signature=<base64>, signs the exact text before it.
            int at=metadataText.LastIndexOf("signature=",StringComparison.Ordinal);
            // The last signature= must begin the text or follow a newline, so a value that merely
            // contains the marker mid-line is rejected.
            if(at<0||at>0&&metadataText[at-1]!='\n')throw new InvalidDataException("更新信息缺少签名。");
            byte[] signature;
            // at+10 skips the ten characters of signature=, and Trim drops the trailing newline
            // before base64 decoding.
            try{signature=Convert.FromBase64String(metadataText.Substring(at+10).Trim());}
            catch(FormatException){throw new InvalidDataException("更新签名无效。");}
            using(RSA rsa=RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                // The signed bytes are everything before the marker, including the body's final
                // newline, so any edit to the body fails here.
                if(!rsa.VerifyData(Encoding.UTF8.GetBytes(metadataText.Substring(0,at)),signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("更新签名无效。");
            }
            Dictionary<string,string> values=new Dictionary<string,string>();
            // Only the signed part is parsed. Lines without '=' or starting with it are skipped,
            // and a repeated key keeps its last value. Keys are not trimmed, but values are.
            foreach(string line in metadataText.Substring(0,at).Split('\n')){int equals=line.IndexOf('=');if(equals>0)values[line.Substring(0,equals)]=line.Substring(equals+1).Trim();}
            string name,version,sha256;
            if(!values.TryGetValue("product",out name)||name!=product)throw new InvalidDataException("更新信息不属于当前产品。");
            if(!values.TryGetValue("version",out version)||!values.TryGetValue("sha256",out sha256))throw new InvalidDataException("更新信息不完整。");
            return new Release{Version=version,Sha256=sha256};
        }
        internal static string FileHash(string path)
        {
            // Gives 64 uppercase hex digits with no dashes. VerifyFile ignores case, so lowercase
            // hashes in metadata still match.
            using(SHA256 sha=SHA256.Create())using(FileStream stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
        }
        internal static void VerifyFile(string path,Release release)
        {
            if(!string.Equals(FileHash(path),release.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新文件校验失败。");
        }
        internal static bool OwnExecutable(string path,string product)
        {
            return File.Exists(path)&&FileVersionInfo.GetVersionInfo(path).ProductName==product;
        }
        internal static Version NormalVersion(string text)
        {
            Version version;
            if(!Version.TryParse(text,out version))throw new InvalidDataException("版本号无效。");
            return new Version(version.Major,version.Minor,Math.Max(0,version.Build),Math.Max(0,version.Revision));
        }
        internal static string Replace(string installed,string temporary,Release release)
        {
            // Stage the download beside the target so the swap stays on one volume.
            string staged=installed+".new",backup=installed+".bak";
            File.Copy(temporary,staged,true);
            // The staged copy is verified, not the download, so a bad copy never reaches
            // File.Replace. File.Replace moves the old file to backup.
            try{VerifyFile(staged,release);File.Replace(staged,installed,backup);}
            catch{try{File.Delete(staged);}catch{}throw;}
            return backup;
        }
    }
}
