using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;

namespace SmartProcessor
{
    public class AUpdate
    {
        public static event ProcessarProgressBarEventHandler ProgressBar;
        public delegate void ProcessarProgressBarEventHandler(Object sender, ProcessarProgressBarEventArgs e);
        public class ProcessarProgressBarEventArgs : EventArgs
        {
            public int nProgressBar { get; set; }
        }

        public static string strTargetToPath = "";
        public static string strDownloadToPath = AppDomain.CurrentDomain.BaseDirectory.ToString();
        private static void Download(String strUrl)
        {
            using (WebClient wc = new WebClient())
            {
                wc.DownloadProgressChanged += Client_DownloadProgressChanged;
                wc.DownloadFileCompleted += Client_DownloadFileCompleted;
                wc.DownloadFileAsync(new Uri(strUrl), Path.Combine(strDownloadToPath, "SmartTicket.zip"));
            }
        }
        public static void Update(string strPath, string strUrl)
        {
            try
            {
                DirectoryInfo target_to = new DirectoryInfo(strPath);
                if (!target_to.Exists)
                {
                    ASmartProcessorObjects.WriteErrorInLog("Caminho inválido!");
                }
                else
                {
                    strTargetToPath = target_to.FullName;
                    if (!Directory.Exists(strDownloadToPath))

                        Directory.CreateDirectory(strDownloadToPath);

                    ASmartProcessorObjects.WriteErrorInLog("A iniciar atualização...");
                    Download(strUrl);
                }
            }
            catch (System.Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
            }
        }

        private static void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ASmartProcessorObjects.WriteErrorInLog("Download finished!");

            ASmartProcessorObjects.WriteErrorInLog("A extrair o ficheiro");
            ExtractToDirectory(Path.Combine(strDownloadToPath, "SmartTicket.zip"), strDownloadToPath);
            ASmartProcessorObjects.WriteErrorInLog("Extração concluida com sucesso.");

            DirectoryCopy(Path.Combine(strDownloadToPath, "SmartTicket"), strTargetToPath, true);

            ASmartProcessorObjects.WriteErrorInLog("A eliminar ficheiros temporários...");
            System.IO.File.Delete(Path.Combine(strDownloadToPath, "SmartTicket.zip"));
            System.IO.Directory.Delete(Path.Combine(strDownloadToPath, "SmartTicket"), true);
            ASmartProcessorObjects.WriteErrorInLog("Atualizado com sucesso!");

            AUpdate.ProcessarProgressBarEventArgs argP = new ProcessarProgressBarEventArgs();
            argP.nProgressBar = -1;
            ProgressBar?.Invoke(null, argP);
        }

        private static void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            AUpdate.ProcessarProgressBarEventArgs argP = new ProcessarProgressBarEventArgs();
            argP.nProgressBar = e.ProgressPercentage;
            ProgressBar?.Invoke(null, argP);
        }
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirName);
            if (!directoryInfo.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            if (!Directory.Exists(destDirName))
                Directory.CreateDirectory(destDirName);
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                if (!destDirName.Contains("SmartServices\\Updates"))
                {
                    try
                    {
                        string str = Path.Combine(destDirName, file.Name);
                        file.CopyTo(str, true);
                        ASmartProcessorObjects.WriteErrorInLog("Ficheiro " + str + " atualizado");
                    } catch (Exception ex)
                    {
                        ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                    }
                }

            }
            if (copySubDirs)
            {
                foreach (DirectoryInfo directoryInfo1 in directories)
                {
                    string destDirName1 = Path.Combine(destDirName, directoryInfo1.Name);
                    AUpdate.DirectoryCopy(directoryInfo1.FullName, destDirName1, copySubDirs);
                }
            }
        }
        private static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
        {
            using (Stream stream = File.Open(sourceArchiveFileName, FileMode.Open))
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false, System.Text.Encoding.UTF8))
                {
                    string fullName = Directory.CreateDirectory(destinationDirectoryName).FullName;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string fullPath = Path.GetFullPath(Path.Combine(fullName, entry.FullName));
                        if (!fullPath.StartsWith(fullName, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Extracting results in outside");
                        if (Path.GetFileName(fullPath).Length != 0)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                            AUpdate.ExtractToFile(entry, fullPath, true);
                        }
                        else
                        {
                            if (entry.Length != 0L)
                                throw new IOException("Directory name with data");
                            Directory.CreateDirectory(fullPath);
                        }
                    }
                }
            }
        }
        private static void ExtractToFile(ZipArchiveEntry source, string destinationFileName, bool overwrite)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (destinationFileName == null)
                throw new ArgumentNullException(nameof(destinationFileName));

            if(destinationFileName.Contains("Web.config"))
            {
                return;
            }

            if (destinationFileName.Contains("ticket.jpg"))
            {
                return;
            }

            if (destinationFileName.Contains("Titulo.rpt"))
            {
                return;
            }

            if (destinationFileName.Contains("TituloA4.rpt"))
            {
                return;
            }

            if (destinationFileName.Contains("Documento.rpt"))
            {
                return;
            }

            if (destinationFileName.Contains("DocumentoA4.rpt"))
            {
                return;
            }

            ASmartProcessorObjects.WriteErrorInLog(destinationFileName);

            using (Stream stream = File.Open(destinationFileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using (Stream stream1 = source.Open())
                    stream1.CopyTo(stream);
            }
            File.SetLastWriteTime(destinationFileName, source.LastWriteTime.DateTime);
        }
    }
}
