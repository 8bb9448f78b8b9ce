namespace Torritix.Pla.P1.MessageClient
{
    using System.Text;
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Diagnostics;
    using System.Globalization;
    using Torritix.Pla.P1.Common.Dto;
    using System.Security.Cryptography;
    using System.Xml;
    using System.IO.Compression;

    /// <summary>
    /// Performs file operations for handling telemetry.
    /// </summary>
    internal class FileHelper
    {
        static object _profileLock = new object();
        static object _endPointInfoLock = new object();
        static object _deviceAppLock = new object();
        static object _writeLock = new object();

        internal static string Date_Folder_Format = "MMddyyyy";

        /// <summary>
        /// Determines whether [file exists] [the specified path].
        /// </summary>
        /// <param name="filePath">The file name with full path.</param>
        /// <returns>
        ///   <c>true</c> if [is file exists] [the specified name]; otherwise, <c>false</c>.
        /// </returns>
        internal static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Determines whether [file exists] [the specified path].
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>
        ///   <c>true</c> if [is file exists] [the specified name]; otherwise, <c>false</c>.
        /// </returns>
        internal static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Gets the device application Id from file. Creates and saves a new Id if the file is missing or invalid.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns> The device application Id.</returns>
        internal static Guid GetDeviceApplicationIdFromFile(string filePath)
        {
            Guid appId = Guid.Empty;
            bool isFileValid = false;
            lock (_deviceAppLock)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        string[] content = File.ReadAllLines(filePath);
                        if (content.Length > 0)
                        {
                            appId = new Guid(content[0]);
                            isFileValid = true;
                        }   
                    }
                    catch (Exception)
                    {
                        File.Delete(filePath);
                        isFileValid = false;
                    }
                }

                if (!isFileValid)
                {
                    appId = Guid.NewGuid();
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (!fileInfo.Exists)
                    {
                        Directory.CreateDirectory(fileInfo.Directory.FullName);
                    }

                    File.WriteAllText(filePath, appId.ToString());
                }
            }          

            return appId;
        }

        /// <summary>
        /// Saves the given telemetry settings in XML format.
        /// </summary>
        /// <param name="settings">Telemetry settings.</param>
        /// <param name="path">Path of the file to be saved.</param>
        internal static void SaveSettings(Profile settings, string path)
        {
            lock (_profileLock)
            {
                FileInfo finfo = new FileInfo(path);

                if (!finfo.Exists)
                {
                    Directory.CreateDirectory(finfo.Directory.FullName);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(Profile));

                using (FileStream stream = File.Open(path, FileMode.Create))
                {
                    serializer.Serialize(stream, settings);
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Retrieves the device profile from the given settings file.
        /// </summary>
        /// <returns>The device profile, or null if the file could not be read.</returns>
        internal static Profile GetDeviceProfileFromFile(string path)
        {
            Profile deviceProfile = null;
            lock (_profileLock)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Profile));
                    using (StreamReader stream = new StreamReader(path))
                    {
                        deviceProfile = (Profile)serializer.Deserialize(stream);
                        stream.Close();
                    }
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
            }

            return deviceProfile;
        }

        /// <summary>
        /// Retrieves device end point info (access information to the event, blob storages) fromfile.
        /// </summary>
        /// <returns>EndPointInfo.</returns>
        internal static EndPointInfo GetEndPointInfoFromFile(string path)
        {
            EndPointInfo endPointInfo = null;
            lock (_endPointInfoLock)
            {
                try
                {
                    string content = GetEncryptedMessageFromFile(path);
                    XmlSerializer serializer = new XmlSerializer(typeof(EndPointInfo));
                    using (StringReader sr = new StringReader(content))
                    {
                        endPointInfo = (EndPointInfo)serializer.Deserialize(sr);
                        sr.Close();
                    }
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
            }

            return endPointInfo;
        }

        /// <summary>
        /// Saves the end point information.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="data">The data.</param>
        internal static void SaveEndPointDataFile(string filePath, EndPointInfo data)
        {
            lock (_endPointInfoLock)
            {
                FileInfo finfo = new FileInfo(filePath);
                string xmlContent = null;
                if (!finfo.Exists)
                {
                    Directory.CreateDirectory(finfo.Directory.FullName);
                }

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(EndPointInfo));
                using (var stringWriter = new CustomStringWriter())
                {
                    xmlSerializer.Serialize(stringWriter, data);
                    xmlContent = stringWriter.ToString();
                }

                byte[] encryptedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(xmlContent), null, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(filePath, encryptedData);
            }
        }

        /// <summary>
        /// Saves the content in the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="data">The content.</param>
        internal static void SaveDataFile(string filePath, string data)
        {
            FileInfo finfo = new FileInfo(filePath);

            if (!finfo.Exists)
            {
                if (finfo.Directory != null)
                {
                    Directory.CreateDirectory(finfo.Directory.FullName);
                    byte[] encryptedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.LocalMachine);
                    File.WriteAllBytes(filePath, encryptedData);
                }
            }
        }

        /// <summary>
        /// Verifies the number of stored messages and saves the message to disk.
        /// </summary>
        /// <param name="rootFolderPath">The file path.</param>
        /// <param name="allowedMaxMsgCount">Allowed maximum message count to keep.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="data">The data.</param>
        internal static void VerifyAndSaveFile(string rootFolderPath, int allowedMaxMsgCount, string filePath, string data)
        {
            lock (_writeLock)
            {
                DirectoryInfo di = new DirectoryInfo(rootFolderPath);
                if (!di.Exists)
                {
                    di.Create();
                }

                int rootFilesCount = di.GetFiles("*", SearchOption.TopDirectoryOnly).Length;
                int totalFilesCount = di.GetFiles("*", SearchOption.AllDirectories).Length;

                if ((totalFilesCount - rootFilesCount) >= allowedMaxMsgCount)
                {
                    DeleteOldestFile(rootFolderPath);
                }
                
                FileHelper.SaveDataFile(filePath, data);
            }
        }

        /// <summary>
        /// Gets telemetry items as a <see cref="List&lt;string&gt;"/>
        /// </summary>
        /// <param name="size">The no of telemetry items need to be retrieved from store.</param>
        /// <param name="folderPath">path where telemetry items are stored.</param>
        /// <returns> Telemetry items as a <see cref="List&lt;string&gt;"/> </returns>
        internal static List<string> GetNextEventFileDetails(int size, string folderPath)
        {
            List<string> items = new List<string>();
            int count = 0;

            bool bLimitReached = false;
            List<DateTime> dates = new List<DateTime>();
            DirectoryInfo dInfo = new DirectoryInfo(folderPath);
            
            foreach (DirectoryInfo directory in dInfo.GetDirectories())
            {                
                DateTime fileDate;
                if (DateTime.TryParseExact(directory.Name, Date_Folder_Format, null, DateTimeStyles.None, out fileDate))
                {
                    dates.Add(fileDate);
                }
            }

            dates.Sort((DateTime a, DateTime b) => { return a.CompareTo(b); });

            foreach (DateTime dt in dates)
            {
                if (bLimitReached)
                {
                    break;
                }
             
                try
                {
                    DirectoryInfo folderInfo = new DirectoryInfo(folderPath + Path.DirectorySeparatorChar + dt.ToString(Date_Folder_Format));
                    foreach (var file in folderInfo.GetFiles().OrderBy(file => file.CreationTime))
                    {
                        if (count < size)
                        {
                            items.Add(dt.ToString(Date_Folder_Format) + Path.DirectorySeparatorChar + file.Name);
                            count++;
                        }
                        else
                        {
                            bLimitReached = true;
                            break;
                        }
                    }           
                }
                catch(Exception)
                {                   
                }
            }

            return items;
        }
        
        /// <summary>
        /// Retrieves the encrypted message from file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The decrypted message content</returns>
        internal static string GetEncryptedMessageFromFile(string filePath)
        {
            string data = string.Empty;
            if (new FileInfo(filePath).Exists)
            {
                byte[] fileData = File.ReadAllBytes(filePath);
                byte[] decryptedData = ProtectedData.Unprotect(fileData, null, DataProtectionScope.LocalMachine);
                data = Encoding.UTF8.GetString(decryptedData);
            }

            return data;
        }

        /// <summary>
        /// Deletes the files from the deletion list at the given path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="deletionlist">The deletion list.</param>
        internal static void DeleteFiles(string filePath, List<string> deletionlist)
        {
            foreach (string item in deletionlist)
            {
                try
                {
                    if (new FileInfo(filePath + Path.DirectorySeparatorChar + item).Exists)
                    {
                        File.Delete(filePath + Path.DirectorySeparatorChar + item);
                    }
                }
                catch (Exception)
                {
                    // ignore exception. not publishing any diagnostics here
                }
            }
        }

        /// <summary>
        /// Deletes the empty Folders
        /// </summary>
        /// <param name="filePath">The file path.</param>
        internal static void DeleteEmptyFolders(string filePath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(filePath);
            foreach (DirectoryInfo directoryInfo in dirInfo.GetDirectories().ToList())
            {
                try
                {
                    DateTime fileDate;
                    if (DateTime.TryParseExact(directoryInfo.Name, Date_Folder_Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))
                    {
                        TimeSpan span = DateTime.UtcNow.Date - fileDate.Date;
                        if (span >= new TimeSpan(24, 0, 0))
                        {
                            DirectoryInfo folderInfo = new DirectoryInfo(filePath + Path.DirectorySeparatorChar + directoryInfo);
                            if (folderInfo.Exists && folderInfo.GetFiles().Count() <= 0)
                            {
                                Directory.Delete(filePath + Path.DirectorySeparatorChar + directoryInfo);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore exception. not publishing any diagnostics here
                }
            }
        }

        /// <summary>
        /// Deletes the oldest event file
        /// </summary>
        /// <param name="rootFolderPath">The folder path.</param>
        internal static void DeleteOldestFile(string rootFolderPath)
        {
            List<DateTime> dates = new List<DateTime>();
            DirectoryInfo dInfo = new DirectoryInfo(rootFolderPath);

            foreach (DirectoryInfo directory in dInfo.GetDirectories())
            {
                DateTime fileDate;
                if (DateTime.TryParseExact(directory.Name, Date_Folder_Format, null, DateTimeStyles.None, out fileDate))
                {
                    dates.Add(fileDate);
                }
            }

            dates.Sort((DateTime a, DateTime b) => { return a.CompareTo(b); });

            if(dates.Any())
            {
                foreach (DateTime dt in dates)
                {
                    DirectoryInfo folderInfo = new DirectoryInfo(rootFolderPath + Path.DirectorySeparatorChar + dt.ToString(Date_Folder_Format));
                    var files = folderInfo.GetFiles().ToList();
                    files = files.OrderBy(file => file.CreationTime).ToList();
                    
                    if (files.Any())
                    {
                        var count = files.Count();
                        File.Delete(files.First().FullName);
                        if (count == 1)
                        {
                            folderInfo.Delete();
                            return;
                        }

                        break;
                    }                    
                }
            }                      
        }

        /// <summary>
        /// Determines whether [is messages available to send] [the specified folder path].
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="sendThresholdInSeconds">The send threshold in seconds.</param>
        /// <returns>
        ///   <c>true</c> if [is messages available to send] [the specified folder path]; otherwise, <c>false</c>.
        /// </returns>
        internal static bool IsMessagesAvailableToSend(string folderPath, int sendThresholdInSeconds)
        {
            bool bIsMessageAvailable = false;
            List<DateTime> dates = new List<DateTime>();
            DirectoryInfo dInfo = new DirectoryInfo(folderPath);
            foreach (DirectoryInfo directory in dInfo.GetDirectories())
            {
                DateTime fileDate;
                if (DateTime.TryParseExact(directory.Name, Date_Folder_Format, null, DateTimeStyles.None, out fileDate))
                {
                    if ((DateTime.UtcNow - fileDate).TotalSeconds >= sendThresholdInSeconds)
                    {
                        dates.Add(fileDate);
                    }
                }
            }

            dates.Sort((DateTime a, DateTime b) => { return a.CompareTo(b); });

            foreach (DateTime dt in dates)
            {
                try
                {
                    DirectoryInfo folderInfo = new DirectoryInfo(folderPath + Path.DirectorySeparatorChar + dt.ToString(Date_Folder_Format));
                    if (folderInfo.GetFiles("*", SearchOption.TopDirectoryOnly).Count() > 0)
                    {
                        bIsMessageAvailable = true;
                        break;
                    }
                }
                catch(Exception)
                {                   
                }
            }

            return bIsMessageAvailable;
        }

        /// <summary>
        /// Determines whether [has write access] [the specified path].
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        ///   <c>true</c> if [has write access] [the specified path]; otherwise, <c>false</c>.
        /// </returns>
        internal static bool CheckPathAccess(string path)
        {
            try
            {
            string testPath = path + Path.DirectorySeparatorChar + Guid.NewGuid() + ".txt";
            File.WriteAllLines(testPath, new List<string>() { "test" });
            File.Delete(testPath);
            return true;
            }
            catch(Exception ex)
            {
                Trace.TraceError("Path access error:{0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Get Gzipped xml file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The compressed file content, or null if the file could not be read.</returns>
        internal static byte[] GetCompressedXmlFile(string filePath)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                if (FileHelper.FileExists(filePath))
                {
                    xmlDocument.Load(filePath);

                    using (var memStream = new System.IO.MemoryStream())
                    {
                        using (var innerZipStream = new GZipStream(memStream, CompressionMode.Compress, true))
                        {
                            innerZipStream.Write(Encoding.UTF8.GetBytes(xmlDocument.OuterXml), 0, Encoding.UTF8.GetBytes(xmlDocument.OuterXml).Length);
                        }

                        return memStream.ToArray();
                    }
                }
                else
                {
                    Trace.TraceError("File cannot be accesed access:{0}", filePath);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("File access error:{0}", ex);                
            }

            return null;
        }
    }
}
