// Stand-in for the maker's release signing and update server, which can't be had here: writes the
// metadata that UpdateHelper.exe verifies, signed with the development key release-key.xml.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenveVex
{
    internal static class ReleaseSigner
    {
        private static int Main(string[] args)
        {
            if(args.Length!=4){Console.Error.WriteLine("用法：Signer.exe <产品> <版本> <下载的程序> <更新信息文件>。");return 2;}
            string body="product="+args[0]+"\nversion="+args[1]+"\nsha256="+UpdateCore.FileHash(args[2])+"\n",key=UpdateCore.TextResource("release-key.xml");
            using(RSA rsa=RSA.Create())
            {
                rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>",StringComparison.Ordinal)));
                File.WriteAllText(args[3],body+"signature="+Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(body),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))+"\n");
            }
            return 0;
        }
    }
}
