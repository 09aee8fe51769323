/*
 * Serves Tizen-style API calls, which arrive as JSON strings, from the local Windows file system
 * and system information, for a WebView2 host. HandleApiCall deserializes a request, dispatches on
 * its api name to one handler, and serializes a response that carries either the handler's result
 * or the exception message. Path parameters are mapped and checked by ConvertVirtualPath and
 * EnsureWithinDocumentsPath, so they resolve under one per-machine data folder whose name is
 * derived at construction from a hash of the machine name and CPU ID. Streams carry state across
 * calls: openStream registers a FileStream under a new ID in _openStreams, later read, write and
 * close calls look it up by that ID, and Dispose closes whatever remains.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Management;

namespace AlteVex
{
    /// <summary>
    /// Holds the data folder, the device ID and the table of open streams for the lifetime of one
    /// WebView2 host. Every API handler is routed through HandleApiCall.
    /// </summary>
    public class TizenApiHandler
    {
        /// <summary>
        /// Absolute path of the CSP subfolder inside the hidden per-machine folder. It is the root
        /// that every virtual path maps onto and the boundary that EnsureWithinDocumentsPath
        /// enforces.
        /// </summary>
        private readonly string _documentsPath;
        /// <summary>
        /// 32 lowercase hex digits derived from the machine name and CPU ID, so the same machine
        /// yields the same value on every run.
        /// </summary>
        private readonly string _deviceId;
        private readonly CoreWebView2 _webView;
        /// <summary>
        /// HKCU subkey shared by two members: the constructor writes UserDataPath here, and
        /// GetLocaleInfo reads LanguageId from it.
        /// </summary>
        private const string RegistryKeyPath = @"Software\MIDAZO\AlteVex";
        private const string DocumentsPathValueName = "UserDataPath";
        /// <summary>
        /// Maps a random GUID string handed back to the script onto the FileStream and its real
        /// path. An entry stays, holding the file open, until tizen.stream.close or Dispose removes
        /// it.
        /// </summary>
        private readonly Dictionary<string, (FileStream stream, string path)> _openStreams = new();

        public TizenApiHandler(CoreWebView2 webView)
        {
            // Order matters: the device ID is needed to name the data folder, so the ID is
            // computed first and the path after it.
            string systemId = GetSystemUniqueId();
            _deviceId = GenerateFixedGuid(systemId);
            _webView = webView;
            _documentsPath = GetOrCreateHiddenPath(_deviceId);
            Directory.CreateDirectory(_documentsPath);
            // Publishing the data path in the registry is best effort; any registry failure is
            // swallowed so construction still succeeds.
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                if (key != null)
                {
                    key.SetValue(DocumentsPathValueName, _documentsPath);
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            DebugHelper.Log($"TizenApiHandler initialized - Documents path: {_documentsPath}");
            DebugHelper.Log($"Device ID: {_deviceId}");
        }

        /// <summary>
        /// Closes every stream still registered in _openStreams; the class holds no other handles.
        /// </summary>
        public void Dispose()
        {
            CloseAllStreams();
        }

        private void CloseAllStreams()
        {
            if (_openStreams.Count > 0)
            {
                DebugHelper.LogWarning($"[STREAM_CLEANUP] Closing {_openStreams.Count} open streams");
                // ToList takes a snapshot before iterating, and each Close sits in its own try, so
                // one failing stream does not stop the rest from being closed.
                foreach (var entry in _openStreams.ToList())
                {
                    try
                    {
                        entry.Value.stream.Close();
                        DebugHelper.Log($"[STREAM_CLEANUP] Closed stream ID: {entry.Key}");
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogError($"[STREAM_CLEANUP] Error closing stream {entry.Key}: {ex.Message}");
                    }
                }
                // The table is cleared even when some Close calls threw, so stream IDs from before
                // this point are no longer found.
                _openStreams.Clear();
                DebugHelper.LogSuccess("[STREAM_CLEANUP] All streams closed");
            }
        }

        public string GetDocumentsPath()
        {
            return _documentsPath;
        }

        /// <summary>
        /// Builds LocalApplicationData\{folder name derived from the GUID}\CSP and returns the CSP
        /// path. The result depends only on the GUID, so every run on the same machine reuses the
        /// same folder.
        /// </summary>
        private string GetOrCreateHiddenPath(string fixedGuid)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string systemLikeFolderName = GenerateSystemLikeFolderName(fixedGuid);
            string hiddenFolderPath = Path.Combine(appData, systemLikeFolderName);
            if (!Directory.Exists(hiddenFolderPath))
            {
                Directory.CreateDirectory(hiddenFolderPath);
            }
            // A failure to set the Hidden attribute is only logged; the folder is still used.
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(hiddenFolderPath);
                if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    dirInfo.Attributes |= FileAttributes.Hidden;
                    DebugHelper.LogSuccess($"Set hidden attribute for folder: {hiddenFolderPath}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogWarning($"Failed to set hidden attribute for {hiddenFolderPath}: {ex.Message}");
            }
            string tempSubfolderPath = Path.Combine(hiddenFolderPath, "CSP");
            if (!Directory.Exists(tempSubfolderPath))
            {
                Directory.CreateDirectory(tempSubfolderPath);
                DebugHelper.LogSuccess($"Created TEMP subfolder at: {tempSubfolderPath}");
            }
            DebugHelper.LogSuccess($"Using final data path: {tempSubfolderPath}");
            return tempSubfolderPath;
        }

        /// <summary>
        /// Returns "MachineName_ProcessorId" from the first Win32_Processor row that has a
        /// non-empty ProcessorId. If the WMI query fails or yields nothing usable, it falls back to
        /// the processor count, for example "PC01_8" on an eight-thread machine.
        /// </summary>
        private string GetSystemUniqueId()
        {
            string machineName = Environment.MachineName;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    string? cpuId = obj["ProcessorId"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(cpuId))
                    {
                        return $"{machineName}_{cpuId}";
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogWarning($"Failed to get CPU ID from WMI: {ex.Message}");
            }
            return $"{machineName}_{Environment.ProcessorCount}";
        }

        /// <summary>
        /// Derives a deterministic GUID from SHA-256 of the system ID, so equal inputs always give
        /// the same device ID.
        /// </summary>
        private string GenerateFixedGuid(string systemId)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(systemId));
            byte[] guidBytes = new byte[16];
            // Only the first 16 of the 32 hash bytes are kept, since a GUID is 16 bytes long.
            Array.Copy(hash, guidBytes, 16);
            // Forces the high nibble of byte 7 to 4 and the top two bits of byte 8 to 10, which
            // are the RFC 4122 version-4 and variant bits. With the Guid byte-array layout, the 4
            // shows up as the first digit of the third hex group.
            guidBytes[7] = (byte)((guidBytes[7] & 0x0F) | 0x40);
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
            Guid guid = new Guid(guidBytes);
            // The "N" format gives 32 hex digits without hyphens, which
            // GenerateSystemLikeFolderName then parses back as 16 byte pairs.
            return guid.ToString("N");
        }

        /// <summary>
        /// Turns the 32-hex-digit device ID into a brace-wrapped, uppercase 8-4-4-4-12 name. The
        /// precondition is that the input has at least 32 hex characters; otherwise Substring or
        /// Convert.ToByte throws.
        /// </summary>
        private string GenerateSystemLikeFolderName(string guid)
        {
            byte[] guidBytes = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                // Bytes are parsed in text order, two hex characters each, which differs from the
                // internal byte order of the Guid the string came from.
                guidBytes[i] = Convert.ToByte(guid.Substring(i * 2, 2), 16);
            }
            byte[] obfuscated = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                // Since << binds tighter than ^, each output byte is (input byte shifted left by
                // 3, truncated to 8 bits) XOR the byte seven places further on, wrapping around,
                // XOR two constants. For example, i = 12 mixes byte 12 with byte (12 + 7) % 16 =
                // 3.
                obfuscated[i] = (byte)(guidBytes[i] << 3 ^ guidBytes[(i + 7) % 16] ^ 0xCA ^ 0x59);
            }
            // The same version and variant masks are applied again. BitConverter writes bytes in
            // array order, so here they land in hex characters 14 to 17 of the name.
            obfuscated[7] = (byte)((obfuscated[7] & 0x0F) | 0x40);
            obfuscated[8] = (byte)((obfuscated[8] & 0x3F) | 0x80);
            string hex = BitConverter.ToString(obfuscated).Replace("-", "");
            // Example shape of the result: {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}, where the
            // doubled braces in the interpolated string produce the literal braces.
            return $"{{{hex.Substring(0, 8).ToUpper()}-{hex.Substring(8, 4).ToUpper()}-{hex.Substring(12, 4).ToUpper()}-{hex.Substring(16, 4).ToUpper()}-{hex.Substring(20, 12).ToUpper()}}}";
        }

        /// <summary>
        /// Returns the device ID computed at construction; nothing is generated anew.
        /// </summary>
        private string GenerateDeviceId()
        {
            return _deviceId;
        }

        /// <summary>
        /// Expects JSON like {"api":"tizen.file.openStream","params":["/a.txt","r"],"callId":"7"}
        /// and returns a serialized TizenApiResponse echoing api and callId.
        /// </summary>
        public async Task<string> HandleApiCall(string apiCall)
        {
            // Deserialization sits outside the try, so malformed JSON raises JsonException to the
            // caller rather than being turned into a Success=false response. A JSON null literal
            // instead yields null and reaches the ArgumentException below.
            TizenApiRequest? request = JsonSerializer.Deserialize<TizenApiRequest>(apiCall);
            try
            {
                if (request == null)
                {
                    throw new ArgumentException("Invalid API call request");
                }
                DebugHelper.Log($"Handling Tizen API: {request.Api} with call ID: {request.CallId}");
                // Only the arm that matches is evaluated, so only the selected async handler is
                // awaited. Any exception a handler throws, including NotSupportedException for an
                // unknown name, becomes a failure response carrying ex.Message.
                object result = request.Api switch
                {
                    "tizen.tvinfo.getDuid" => HandleGetDuid(),
                    "tizen.systeminfo.getPropertyValue" => HandleGetPropertyValue(request.Params),
                    "tizen.filesystem.resolve" => HandleFilesystemResolve(request.Params),
                    "tizen.filesystem.createDirectory" => HandleCreateDirectory(request.Params),
                    "tizen.filesystem.deleteFile" => HandleDeleteFile(request.Params),
                    "tizen.filesystem.deleteDirectory" => HandleDeleteDirectory(request.Params),
                    "tizen.filesystem.moveFile" => HandleMoveFile(request.Params),
                    "tizen.filesystem.rename" => HandleRename(request.Params),
                    "tizen.directory.listFiles" => HandleListFiles(request.Params),
                    "tizen.directory.createFile" => HandleCreateFile(request.Params),
                    "tizen.file.openStream" => HandleOpenStream(request.Params),
                    "tizen.stream.read" => await HandleStreamRead(request.Params),
                    "tizen.stream.write" => await HandleStreamWrite(request.Params),
                    "tizen.stream.writeBytes" => await HandleStreamWriteBytes(request.Params),
                    "tizen.stream.close" => HandleStreamClose(request.Params),
                    _ => throw new NotSupportedException($"API not supported: {request.Api}")
                };
                TizenApiResponse response = new TizenApiResponse
                {
                    Api = request.Api,
                    CallId = request.CallId,
                    Success = true,
                    Result = result
                };
                return JsonSerializer.Serialize(response);
            }
            catch (Exception ex)
            {
                DebugHelper.LogError($"Error handling API call {request?.Api}: {ex.Message}");
                // request may be null here, so the echoed api and callId fall back to "unknown".
                TizenApiResponse response = new TizenApiResponse
                {
                    Api = request?.Api ?? "unknown",
                    CallId = request?.CallId ?? "unknown",
                    Success = false,
                    Error = ex.Message
                };
                return JsonSerializer.Serialize(response);
            }
        }

        private string HandleGetDuid()
        {
            return _deviceId;
        }

        /// <summary>
        /// The first parameter names the property. Only "STORAGE" and "LOCALE" are answered; any
        /// other name throws, and HandleApiCall reports that as a failure.
        /// </summary>
        private object HandleGetPropertyValue(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("Property name required");
            }
            string property = parameters[0].GetString();
            return property switch
            {
                "STORAGE" => GetStorageInfo(),
                "LOCALE" => GetLocaleInfo(),
                _ => throw new NotSupportedException($"Property not supported: {property}")
            };
        }

        /// <summary>
        /// Reports the size and free space of the drive that holds the data folder, wrapped as
        /// {storage:[{Label,Capacity,Available}]}.
        /// </summary>
        private object GetStorageInfo()
        {
            try
            {
                string? driveRoot = Path.GetPathRoot(_documentsPath);
                if (string.IsNullOrEmpty(driveRoot))
                {
                    throw new InvalidOperationException("Cannot determine drive root for documents path.");
                }
                DriveInfo driveInfo = new DriveInfo(driveRoot);
                var storageTuple = new { Label = "INTERNAL", Capacity = driveInfo.TotalSize, Available = driveInfo.AvailableFreeSpace };
                return new { storage = new[] { storageTuple } };
            }
            catch (Exception ex)
            {
                DebugHelper.LogError($"Error getting storage info: {ex.Message}");
                var storageTuple = new { Label = "INTERNAL", Capacity = 100000000000L, Available = 50000000000L };
                return new { storage = new[] { storageTuple } };
            }
        }

        /// <summary>
        /// Returns the same code in both language and region, for example {language:"zh_TW",
        /// region:"zh_TW"}.
        /// </summary>
        private object GetLocaleInfo()
        {
            // 預設語系為英文
            string language = "en";

            try
            {
                DebugHelper.Log($"Attempting to read registry key: HKCU\\{RegistryKeyPath}");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        DebugHelper.Log($"Successfully opened registry key: {RegistryKeyPath}");
                        
                        // 使用診斷方法列出所有值
                        string[] valueNames = key.GetValueNames();
                        DebugHelper.Log($"Available values in registry key: {string.Join(", ", valueNames)}");
                        
                        // Convert.ToInt32 accepts a DWORD or a numeric string. A non-numeric
                        // string throws, and the catch below keeps the default "en".
                        object value = key.GetValue("LanguageId");
                        if (value != null)
                        {
                            // For example, 1028 maps to "zh_TW", 2052 to "zh_CN", and 1033 or any
                            // other ID falls to "en".
                            int langId = Convert.ToInt32(value);
                            
                            // 根據語言 ID 設定語系（只支援英文、繁體中文、簡體中文）
                            language = langId switch
                            {
                                1028 => "zh_TW", // 繁體中文
                                2052 => "zh_CN", // 簡體中文
                                _ => "en"        // 英文
                            };
                            
                            DebugHelper.Log($"Read language ID from registry: {langId}, mapped to: {language}");
                        }
                        else
                        {
                            DebugHelper.LogWarning($"LanguageId value not found in registry, using default English");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogError($"Error reading language from registry: {ex.Message}, using default English");
            }
            
            return new { language = language, region = language };
        }

        /// <summary>
        /// Describes one path. A file is checked before a directory, and fullPath echoes the
        /// caller's virtual path unchanged rather than a normalized form.
        /// </summary>
        private object HandleFilesystemResolve(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("Path required");
            }
            string virtualPath = parameters[0].GetString();
            string actualPath = ConvertVirtualPath(virtualPath);
            if (File.Exists(actualPath))
            {
                FileInfo fileInfo = new FileInfo(actualPath);
                return new { fullPath = virtualPath, name = fileInfo.Name, isFile = true, isDirectory = false, fileSize = fileInfo.Length, modified = fileInfo.LastWriteTime };
            }
            if (Directory.Exists(actualPath))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(actualPath);
                return new { fullPath = virtualPath, name = dirInfo.Name, isFile = false, isDirectory = true, modified = dirInfo.LastWriteTime };
            }
            // A path that is neither a file nor a directory throws, which HandleApiCall reports as
            // Success=false.
            throw new FileNotFoundException($"Path not found: {virtualPath}");
        }

        /// <summary>
        /// Needs the path and a boolean recursive flag; GetBoolean throws if the second parameter
        /// is not a JSON true or false.
        /// </summary>
        private object HandleCreateDirectory(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Path and recursive flag required");
            }
            string virtualPath = parameters[0].GetString();
            bool recursive = parameters[1].GetBoolean();
            string actualPath = ConvertVirtualPath(virtualPath);
            // In either branch Directory.CreateDirectory creates any missing parents and does
            // nothing if the directory already exists.
            if (recursive)
            {
                Directory.CreateDirectory(actualPath);
            }
            else
            {
                Directory.CreateDirectory(actualPath);
            }
            DebugHelper.LogSuccess($"Created directory: {actualPath}");
            return true;
        }

        /// <summary>
        /// Deleting a file that does not exist is not an error; the call still returns true.
        /// </summary>
        private object HandleDeleteFile(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("File path required");
            }
            string virtualPath = parameters[0].GetString();
            string actualPath = ConvertVirtualPath(virtualPath);
            if (File.Exists(actualPath))
            {
                File.Delete(actualPath);
                DebugHelper.LogSuccess($"Deleted file: {actualPath}");
            }
            return true;
        }

        /// <summary>
        /// Removes the directory together with all its contents. A missing directory still returns
        /// true.
        /// </summary>
        private object HandleDeleteDirectory(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("Directory path required");
            }
            string virtualPath = parameters[0].GetString();
            string actualPath = ConvertVirtualPath(virtualPath);
            if (Directory.Exists(actualPath))
            {
                Directory.Delete(actualPath, true);
                DebugHelper.LogSuccess($"Deleted directory: {actualPath}");
            }
            return true;
        }

        /// <summary>
        /// The second parameter names the destination directory, not a file; the source's file name
        /// is appended to it. The optional third parameter enables overwrite and defaults to false.
        /// </summary>
        private object HandleMoveFile(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Source path and destination directory are required.");
            }

            string sourceVirtualPath = parameters[0].GetString();
            string destinationDirVirtualPath = parameters[1].GetString();
            bool overwrite = parameters.Length > 2 ? parameters[2].GetBoolean() : false;

            string actualSourcePath = ConvertVirtualPath(sourceVirtualPath);
            string actualDestDir = ConvertVirtualPath(destinationDirVirtualPath);

            if (!File.Exists(actualSourcePath))
            {
                throw new FileNotFoundException($"Source file not found: {actualSourcePath}");
            }

            string fileName = Path.GetFileName(actualSourcePath);
            string actualDestPath = Path.Combine(actualDestDir, fileName);
            // Retries up to 5 attempts with 200 ms between them, so a locked file can delay the
            // call by up to 800 ms on a blocked thread before the last exception is rethrown.
            int maxRetries = 5;
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    File.Move(actualSourcePath, actualDestPath, overwrite);
                    DebugHelper.LogSuccess($"[MOVE_SUCCESS] Moved '{actualSourcePath}' to '{actualDestPath}' on attempt #{attempt + 1}");
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    DebugHelper.LogWarning($"[MOVE_RETRY] Attempt #{attempt + 1} failed with {ex.GetType().Name}: {ex.Message}. Retrying in 200 ms...");
                    // On the final attempt the original exception is rethrown unchanged instead of
                    // sleeping again.
                    if (attempt == maxRetries - 1)
                    {
                        DebugHelper.LogError($"[MOVE_FAIL] Move failed after {maxRetries} retries.");
                        throw;
                    }
                    Thread.Sleep(200);
                }
            }
            // Each loop iteration either returns or rethrows on its last pass, so this line only
            // runs if the loop body never executes.
            throw new InvalidOperationException("MoveFile operation failed unexpectedly after retries.");
        }

        /// <summary>
        /// The new name is resolved against the parent of the old path, so "a/b.txt" renamed to
        /// "c.txt" becomes "a/c.txt". The result must still lie inside the data folder, so "..\x"
        /// is rejected.
        /// </summary>
        private object HandleRename(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Original and new names required");
            }
            string oldName = parameters[0].GetString();
            string newName = parameters[1].GetString();
            string actualPath = ConvertVirtualPath(oldName);
            string actualNewPath = EnsureWithinDocumentsPath(Path.Combine(Path.GetDirectoryName(actualPath), newName));
            if (File.Exists(actualPath))
            {
                // File.Move is called without overwrite, so an existing target file makes it
                // throw.
                File.Move(actualPath, actualNewPath);
            }
            else if (Directory.Exists(actualPath))
            {
                Directory.Move(actualPath, actualNewPath);
            }
            else
            {
                throw new FileNotFoundException($"Path not found: {oldName}");
            }
            DebugHelper.LogSuccess($"Renamed from {actualPath} to {actualNewPath}");
            return true;
        }

        /// <summary>
        /// Lists one level only, all files first and then all subdirectories. A missing directory
        /// yields an empty list instead of an error.
        /// </summary>
        private object HandleListFiles(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("Directory path required");
            }
            string virtualPath = parameters[0].GetString();
            string actualPath = ConvertVirtualPath(virtualPath);
            List<object> results = new List<object>();
            if (Directory.Exists(actualPath))
            {
                string[] files = Directory.GetFiles(actualPath);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    results.Add(new TizenFileInfo
                    {
                        FullPath = ConvertActualPath(file),
                        Name = fileInfo.Name,
                        IsFile = true,
                        IsDirectory = false,
                        FileSize = fileInfo.Length,
                        Modified = fileInfo.LastWriteTime
                    });
                }
                string[] directories = Directory.GetDirectories(actualPath);
                foreach (string dir in directories)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    results.Add(new TizenDirectoryInfo
                    {
                        FullPath = ConvertActualPath(dir),
                        Name = dirInfo.Name,
                        IsFile = false,
                        IsDirectory = true,
                        Modified = dirInfo.LastWriteTime
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// Creates the directory chain if needed and creates the file empty only when it does not
        /// exist, so an existing file keeps its contents.
        /// </summary>
        private object HandleCreateFile(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Directory path and filename required");
            }
            string virtualDir = parameters[0].GetString();
            string fileName = parameters[1].GetString();
            string actualDir = ConvertVirtualPath(virtualDir);
            // The file name is checked on its own as well, since a name such as "..\..\x" could
            // otherwise leave the data folder even when the directory is inside it.
            string actualFile = EnsureWithinDocumentsPath(Path.Combine(actualDir, fileName));
            Directory.CreateDirectory(actualDir);
            if (!File.Exists(actualFile))
            {
                WriteFileWithRetry(actualFile, "");
            }
            FileInfo fileInfo = new FileInfo(actualFile);
            TizenFileInfo fileResult = new TizenFileInfo
            {
                FullPath = ConvertActualPath(actualFile),
                Name = fileInfo.Name,
                IsFile = true,
                IsDirectory = false,
                FileSize = fileInfo.Length,
                Modified = fileInfo.LastWriteTime
            };
            DebugHelper.LogSuccess($"Created file: {actualFile}");
            return fileResult;
        }
        
        /// <summary>
        /// Opens a FileStream and returns {streamId}. "r" needs an existing file, "w" creates or
        /// truncates, and "a" creates if needed and positions at the end.
        /// </summary>
        private object HandleOpenStream(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("File path and mode required");
            }
            string virtualPath = parameters[0].GetString();
            string mode = parameters[1].GetString();
            string actualPath = ConvertVirtualPath(virtualPath);
            string streamId = Guid.NewGuid().ToString();

            // 檔案可能在第一次嘗試時被鎖定，因此開啟檔案時加入重試邏輯。
            FileMode fileMode = mode switch
            {
                "r" => FileMode.Open,
                "w" => FileMode.Create,
                "a" => FileMode.Append,
                _ => throw new ArgumentException($"Unsupported file mode: {mode}")
            };
            FileAccess fileAccess = mode switch
            {
                "r" => FileAccess.Read,
                "w" => FileAccess.Write,
                "a" => FileAccess.Write,
                _ => FileAccess.ReadWrite
            };

            FileStream? stream = null;
            const int maxRetries = 3;
            // Three attempts with waits of 100 and then 200 ms. On the last attempt the when
            // filter is false, so its IOException propagates directly.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // 我們在這裡使用 FileShare.None 是安全的，因為
                    // TizenApiHandler 通常是檔案的唯一寫入者。
                    FileShare fileShare = mode switch
                    {
                        "r" => FileShare.Read,
                        "w" => FileShare.None,
                        "a" => FileShare.Read,
                        _ => FileShare.None
                    };
                    stream = new FileStream(actualPath, fileMode, fileAccess, fileShare);
                    break; // 成功，跳出重試迴圈
                }
                catch (IOException ex) when (i < maxRetries - 1)
                {
                    DebugHelper.LogWarning($"[STREAM_OPEN_RETRY] Attempt {i + 1}/{maxRetries} failed: {ex.Message}");
                    Thread.Sleep(100 * (i + 1)); // 線性退避
                }
            }

            if (stream == null)
            {
                throw new IOException($"無法開啟檔案流，已重試 {maxRetries} 次: {actualPath}");
            }
            // The stream stays open and registered until tizen.stream.close or Dispose; the
            // returned ID is the only handle the script gets.
            _openStreams[streamId] = (stream, actualPath);
            DebugHelper.Log($"[STREAM_OPEN] ID: {streamId}, Path: {actualPath}, Mode: {mode}. Total open streams: {_openStreams.Count}");
            return new { streamId = streamId };
        }
        
        /// <summary>
        /// Reads at most the requested count in one ReadAsync call, which can return fewer bytes;
        /// at end of file it returns zero bytes and therefore an empty string.
        /// </summary>
        private async Task<object> HandleStreamRead(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Stream ID and bytes to read required");
            }
            string streamId = parameters[0].GetString();
            long bytesToRead = parameters[1].GetInt64();
            if (!_openStreams.TryGetValue(streamId, out var streamInfo))
            {
                throw new InvalidOperationException($"Stream not found: {streamId}");
            }
            // The buffer size is the caller's count, so the whole requested length is allocated
            // before any data is read.
            byte[] buffer = new byte[bytesToRead];
            int actualBytesRead = await streamInfo.stream.ReadAsync(buffer, 0, (int)bytesToRead);
            byte[] resultBytes = new byte[actualBytesRead];
            Array.Copy(buffer, resultBytes, actualBytesRead);

            // 為了相容性，嘗試將讀取的位元組轉換為 UTF8 字串。
            // 如果轉換失敗（例如，讀取二進位檔案），則回退到 Base64 字串。
            try
            {
                // 這比依賴外部的 System.Text.Encoding.Default 配置更直接。
                return new System.Text.UTF8Encoding(false, true).GetString(resultBytes);
            }
            catch
            {
                // 如果解碼不是有效的 UTF-8 字串，則回退（例如，讀取二進位檔案）。
                return Convert.ToBase64String(resultBytes);
            }
        }
        
        /// <summary>
        /// The data string is encoded as UTF-8 without a byte order mark and flushed right away, so
        /// each call reaches the file before it returns.
        /// </summary>
        private async Task<object> HandleStreamWrite(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Stream ID and data required");
            }
            string streamId = parameters[0].GetString();
            string data = parameters[1].GetString();
            if (!_openStreams.TryGetValue(streamId, out var stream))
            {
                throw new InvalidOperationException($"Stream not found: {streamId}");
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
            await stream.stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.stream.FlushAsync();
            return true;
        }
        
        /// <summary>
        /// Takes a JSON array of numbers. Each value is cast to byte after GetInt32, so 256 becomes
        /// 0 and -1 becomes 255. A non-integer element throws before the stream is even looked up.
        /// </summary>
        private async Task<object> HandleStreamWriteBytes(JsonElement[] parameters)
        {
            if (parameters.Length < 2)
            {
                throw new ArgumentException("Stream ID and byte array required");
            }
            string streamId = parameters[0].GetString();
            byte[] bytes = parameters[1].EnumerateArray().Select(x => (byte)x.GetInt32()).ToArray();
            if (!_openStreams.TryGetValue(streamId, out var stream))
            {
                throw new InvalidOperationException($"Stream not found: {streamId}");
            }
            await stream.stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.stream.FlushAsync();
            return true;
        }
        
        /// <summary>
        /// Closing an unknown or already closed ID only logs a warning and still returns true, so
        /// repeated closes are harmless.
        /// </summary>
        private object HandleStreamClose(JsonElement[] parameters)
        {
            if (parameters.Length == 0)
            {
                throw new ArgumentException("Stream ID required");
            }
            string streamId = parameters[0].GetString();
            if (_openStreams.TryGetValue(streamId, out var stream))
            {
                DebugHelper.Log($"[STREAM_CLOSING] ID: {streamId}, Path: {stream.path}.");
                stream.stream.Close();
                _openStreams.Remove(streamId);
                DebugHelper.Log($"[STREAM_CLOSED] ID: {streamId} removed. Total open streams: {_openStreams.Count}");
            }
            else
            {
                DebugHelper.LogWarning($"[STREAM_CLOSE_FAIL] Tried to close non-existent stream ID: {streamId}");
            }
            return true;
        }
        
        /// <summary>
        /// FileMode.Create truncates an existing file. Three attempts with waits of 100 and 200 ms;
        /// the last IOException escapes through the when filter.
        /// </summary>
        private static void WriteFileWithRetry(string filePath, string content, int maxRetries = 3)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    using StreamWriter sw = new StreamWriter(fs);
                    sw.Write(content);
                    return;
                }
                catch (IOException ex) when (i < maxRetries - 1)
                {
                    DebugHelper.LogWarning($"檔案寫入失敗，重試 {i + 1}/{maxRetries}: {ex.Message}");
                    Thread.Sleep(100 * (i + 1));
                }
            }
            throw new IOException($"檔案寫入失敗，已重試 {maxRetries} 次");
        }
        
        /// <summary>
        /// Reports true when an exclusive read-write open throws IOException. FileNotFoundException
        /// derives from IOException, so a missing file also reports true, while other exception
        /// types propagate.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            try
            {
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }
        
        /// <summary>
        /// Maps a script path onto the data folder. "" and "/" give the root, "docs/a.txt" and
        /// "/docs/a.txt" both give &lt;root&gt;\docs\a.txt, and "../x" fails the containment check.
        /// </summary>
        private string ConvertVirtualPath(string virtualPath)
        {
            string actualPath = virtualPath;
            if (virtualPath == "/" || virtualPath == "")
            {
                return _documentsPath;
            }
            if (!virtualPath.StartsWith("/"))
            {
                actualPath = _documentsPath + "/" + virtualPath;
            }
            else
            {
                actualPath = _documentsPath + virtualPath;
            }
            return EnsureWithinDocumentsPath(actualPath.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath, which resolves ".." segments, and requires the
        /// result to equal the root or start with root plus a separator, comparing
        /// case-insensitively. The separator suffix stops a sibling such as &lt;root&gt;2\f from
        /// passing as a prefix match. The original, unnormalized path is returned.
        /// </summary>
        private string EnsureWithinDocumentsPath(string path)
        {
            string basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_documentsPath));
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (!string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"Path is outside the data folder: {path}");
            }
            return path;
        }
        /// <summary>
        /// Inverse of ConvertVirtualPath for paths under the root: "&lt;root&gt;\sub\a.txt" becomes
        /// "sub/a.txt". Paths outside the root only get their slashes flipped.
        /// </summary>
        private string ConvertActualPath(string actualPath)
        {
            // The prefix test is an exact, case-sensitive string match, which holds for paths
            // built from _documentsPath by ConvertVirtualPath.
            if (actualPath.StartsWith(_documentsPath))
            {
                string relativePath = actualPath.Substring(_documentsPath.Length);
                if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                {
                    relativePath = relativePath.Substring(1);
                }
                return relativePath.Replace('\\', '/');
            }
            return actualPath.Replace('\\', '/');
        }
    }

    /// <summary>
    /// JSON shape of an incoming call. Params stays as raw JsonElements because each handler reads
    /// its own positional types.
    /// </summary>
    public class TizenApiRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("api")]
        public string Api { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("params")]
        public JsonElement[] Params { get; set; } = Array.Empty<JsonElement>();
        [System.Text.Json.Serialization.JsonPropertyName("callId")]
        public string CallId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serialized back to the script. On success Result is set and Error is null; on failure the
    /// reverse holds.
    /// </summary>
    public class TizenApiResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("result")]
        public object? Result { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string? Error { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("api")]
        public string Api { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("callId")]
        public string CallId { get; set; } = string.Empty;
    }

    /// <summary>
    /// One file entry as returned by listFiles and createFile. Modified is the local last-write
    /// time.
    /// </summary>
    public class TizenFileInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("fullPath")]
        public string FullPath { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("isFile")]
        public bool IsFile { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("isDirectory")]
        public bool IsDirectory { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("fileSize")]
        public long FileSize { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("modified")]
        public DateTime Modified { get; set; }
    }

    /// <summary>
    /// Same layout as TizenFileInfo without fileSize, used for the subdirectory entries in
    /// listFiles.
    /// </summary>
    public class TizenDirectoryInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("fullPath")]
        public string FullPath { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("isFile")]
        public bool IsFile { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("isDirectory")]
        public bool IsDirectory { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("modified")]
        public DateTime Modified { get; set; }
    }
}
