using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.MultiStorage;

namespace PocketFtpServer.Classes.Actions
{
	/// <summary>
	/// Joins the pieces of the file StaticDB.FileTempPath names ("folder/book.mht": book.mht.part001,
	/// .part002, ... of the provider's current folder in name order, or the file itself when it is
	/// whole) into one file of that name in the download folder. The DownloadingDialog page shows the
	/// one running.
	/// </summary>
	public class DownloadMultipartMhtAction
	{
		public static Task<string> Running { get; set; }
		BaseFileSystemProvider _provider;

		public DownloadMultipartMhtAction(BaseFileSystemProvider provider, MultiStorageProvider multiProvider)
		{
			_provider = provider;
		}

		public Task<string> DownloadAndComposeMultipartMht()
		{
			return Running = compose(Path.GetFileName(StaticDB.FileTempPath.Replace('\\', '/')));
		}

		async Task<string> compose(string name)
		{
			List<FileSystemItem> pieces = (await _provider.GetItems(false)).Where(x => x.Name == name || x.Name.StartsWith(name + ".part")).OrderBy(x => x.Name).ToList();
			string folder = (Application.Current as App).Settings.CustomDefaultFolder;
			if (String.IsNullOrEmpty(folder))
				folder = SearchFileDlg.AfterDlg;
			Directory.CreateDirectory(folder);
			string target = Path.Combine(folder, name);
			using (Stream output = File.Create(target))
			{
				foreach (FileSystemItem piece in pieces)
				{
					using (Stream input = await piece.Owner.OpenRead(piece))
					{
						await input.CopyToAsync(output);
					}
				}
			}
			return target;
		}
	}
}
