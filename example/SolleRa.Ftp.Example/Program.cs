/*
 * The library's example: uploads a local file to an FTP server through Ftp, prints the listing of
 * RemoteFolder, then downloads the file back into the local folder downloads and prints where it
 * went. Usage: dotnet run --project example/SolleRa.Ftp.Example -- HOST PORT USER PASSWORD FILE
 */
using System;
using System.IO;
using SolleRa.Ftp;

if (args.Length != 5)
{
    Console.Error.WriteLine("用法: SolleRa.Ftp.Example <主机> <端口> <用户名> <密码> <本地文件>");
    return 1;
}

var config = FtpConfig.CreateBasic(args[0], args[2], args[3], int.Parse(args[1]));
var localFile = args[4];
var name = Path.GetFileName(localFile);

using var ftp = new Ftp(config);
ftp.UploadFile(localFile);
Console.WriteLine($"已上传: {localFile} -> {config.RemoteFolder}{name}");

Console.WriteLine($"{config.RemoteFolder} 的内容:");
foreach (var item in ftp.GetListing())
    Console.WriteLine($"  {item.Type,-9} {item.Size,10} {item.Modified:yyyy-MM-dd HH:mm} {item.Name}");

var target = Path.GetFullPath(Path.Combine("downloads", name));
ftp.DownloadFile(name, target);
Console.WriteLine($"已下载到: {target}");
return 0;
