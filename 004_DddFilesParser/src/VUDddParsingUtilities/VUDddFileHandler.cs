/*
 * Loads vehicle unit download files as raw bytes and guesses whether a file comes from a vehicle
 * unit or a driver card. ReadVUDddFile takes a path or base64 text and checks the bytes for size
 * and repeated values before returning them. Every failure is logged to the console and returned
 * as null instead of being thrown. DetectVUDddFile reads up to the first 4096 bytes and applies
 * three tests in order: card file IDs in block headers, total size, then words in the file name. The
 * first test that decides ends the search. GetFileInfo formats file metadata as text.
 */
using System;
using System.IO;
using System.Linq;


namespace VUDddParsingUtilities
{
    /// <summary>
    /// Handles reading and validation of VU (Vehicle Unit) DDD files
    /// </summary>
    public class VUDddFileHandler
    {
        /// <summary>
        /// Read VU DDD file from file path or base64 encoded content
        /// </summary>
        /// <param name="filePath">Path to the .DDD file</param>
        /// <param name="base64EncodedFileContent">Base64 encoded file content (optional)</param>
        /// <returns>Byte array containing the file data</returns>
        public byte[] ReadVUDddFile(string filePath, string base64EncodedFileContent)
        {
            // Returns the bytes only when they pass ValidateVUDddFileStructure. Null means any
            // failure, and the reason appears only on the console. An empty string path selects
            // base64. A null path takes the file branch, where File.Exists returns false and the
            // result is null.
            try
            {
                byte[] fileData = null;

                // Empty file path: use base64 content, otherwise read from file path
                if (filePath == string.Empty)
                {
                    // Both inputs are empty, so there is nothing to read.
                    if (string.IsNullOrEmpty(base64EncodedFileContent))
                    {
                        System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: Both file path and base64 content are empty");
                        return null;
                    }

                    // Decoding errors are caught here, so a malformed base64 string returns null
                    // with its own message instead of reaching the general catch.
                    try
                    {
                        fileData = Convert.FromBase64String(base64EncodedFileContent);
                        System.Console.WriteLine($"VUDddFileHandler.ReadVUDddFile: Successfully decoded {fileData.Length} bytes from base64 content");
                    }
                    catch (FormatException ex)
                    {
                        System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: Invalid base64 format: " + ex.Message);
                        return null;
                    }
                }
                else
                {
                    // Validate file exists
                    if (!System.IO.File.Exists(filePath))
                    {
                        System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: File not found: " + filePath);
                        return null;
                    }

                    // Read file bytes
                    fileData = System.IO.File.ReadAllBytes(filePath);
                    System.Console.WriteLine($"VUDddFileHandler.ReadVUDddFile: Successfully read {fileData.Length} bytes from {System.IO.Path.GetFileName(filePath)}");
                }

                // Validate data was read
                if (fileData == null || fileData.Length == 0)
                {
                    // Reached by a zero-byte file or an empty decode result. Empty base64 input
                    // never gets here, because it returns earlier.
                    System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: File data is empty");
                    return null;
                }

                // Validate file structure
                if (!ValidateVUDddFileStructure(fileData))
                {
                    System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: File does not appear to be a valid VU DDD file");
                    return null;
                }

                // Returns the same array that was read or decoded above.
                return fileData;
            }
            catch (UnauthorizedAccessException ex)
            {
                // The specific catches only change the logged message; all of them return null
                // like the general catch. They must stay ahead of the IOException catch, because
                // DirectoryNotFoundException and FileNotFoundException derive from it and C#
                // rejects a catch already covered by an earlier one.
                System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: Access denied to file " + filePath + ": " + ex.Message);
                return null;
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: Directory not found for " + filePath + ": " + ex.Message);
                return null;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: File not found " + filePath + ": " + ex.Message);
                return null;
            }
            catch (System.IO.IOException ex)
            {
                System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: IO error reading " + filePath + ": " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("VUDddFileHandler.ReadVUDddFile: Unexpected error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Read VU DDD file from file path only
        /// </summary>
        /// <param name="filePath">Path to the .DDD file</param>
        /// <returns>Byte array containing the file data</returns>
        public byte[] ReadVUDddFile(string filePath)
        {
            // Passes an empty string for the content, so an empty path ends in the both-empty
            // check and returns null.
            return ReadVUDddFile(filePath, string.Empty);
        }

        /// <summary>
        /// Validate that the data appears to be a valid VU DDD file structure
        /// </summary>
        /// <param name="data">File data to validate</param>
        /// <returns>True if file appears to be valid VU DDD file</returns>
        private bool ValidateVUDddFileStructure(byte[] data)
        {
            // Accepts any array of at least 800 bytes whose first 1000 bytes are not all one
            // value. No header, certificate or signature is parsed. Example: 799 bytes fail, while
            // 800 bytes of mixed values pass.
            try
            {
                // Basic validation - check minimum file size
                // VU files should have minimum structure with certificates and signatures
                if (data.Length < 800) // Minimum reasonable size for VU DDD file
                {
                    System.Console.WriteLine($"VUDddFileHandler.ValidateVUDddFileStructure: File too small ({data.Length} bytes). Minimum expected: 800 bytes");
                    return false;
                }

                if (data.Length < 128) // Absolute minimum for signature
                {
                    System.Console.WriteLine("VUDddFileHandler.ValidateVUDddFileStructure: File too small to contain signature");
                    return false;
                }

                // Check for obviously corrupted data (all zeros or all same value)
                if (IsAllSameValue(data))
                {
                    System.Console.WriteLine("VUDddFileHandler.ValidateVUDddFileStructure: File appears to contain only repeated values");
                    return false;
                }

                System.Console.WriteLine($"VUDddFileHandler.ValidateVUDddFileStructure: Basic validation passed for {data.Length} byte file");
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("VUDddFileHandler.ValidateVUDddFileStructure: Error during validation: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Check if all bytes in the array have the same value
        /// </summary>
        /// <param name="data">Data to check</param>
        /// <returns>True if all bytes are the same</returns>
        private bool IsAllSameValue(byte[] data)
        {
            // An empty array counts as uniform; ValidateVUDddFileStructure never passes one here
            // because its size check runs first.
            if (data.Length == 0) return true;
            
            byte firstByte = data[0];
            // Bytes 1 to 999 are compared with byte 0, so a file whose first 1000 bytes are equal
            // counts as uniform whatever follows. A shorter array is checked in full.
            for (int i = 1; i < Math.Min(1000, data.Length); i++) // Check first 1000 bytes
            {
                if (data[i] != firstByte)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Get basic file information for debugging purposes
        /// </summary>
        /// <param name="filePath">Path to file</param>
        /// <returns>File information string</returns>
        public string GetFileInfo(string filePath)
        {
            // Returns text in every case, including an error message, instead of throwing.
            // Timestamps are local times from FileInfo, formatted to the second. The size uses the
            // current culture's group separators, for example 12,345 in English.
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    return "File not found: " + filePath;
                }

                var fileInfo = new System.IO.FileInfo(filePath);
                return $"File: {fileInfo.Name}\n" +
                       $"Size: {fileInfo.Length:N0} bytes\n" +
                       $"Created: {fileInfo.CreationTime:yyyy-MM-dd HH:mm:ss}\n" +
                       $"Modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}\n" +
                       $"Path: {fileInfo.FullName}";
            }
            catch (Exception ex)
            {
                return "Error getting file info: " + ex.Message;
            }
        }

        /// <summary>
        /// Detect if a DDD file is likely a VU file or Card file based on size and patterns
        /// </summary>
        /// <param name="filePath">Path to DDD file</param>
        /// <returns>True if appears to be VU file, false if appears to be Card file, null if uncertain</returns>
        public bool? DetectVUDddFile(string filePath)
        {
            // Returns true for a vehicle unit file, false for a card file, and null when unsure or
            // on any error.
            try
            {
                if (!System.IO.File.Exists(filePath))
                    return null;

                // Read first 4KB to check for patterns
                var headerData = new byte[4096];
                int bytesRead;
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // Reads at most 4096 bytes in one call. A zero-byte file returns null before
                    // any test runs.
                    bytesRead = fs.Read(headerData, 0, Math.Min(4096, (int)fs.Length));
                    if (bytesRead == 0)
                        return null;

                    // Trimming to the bytes actually read keeps unused zero slots out of the
                    // pattern search.
                    if (bytesRead < 4096)
                    {
                        // Resize array to actual bytes read
                        Array.Resize(ref headerData, bytesRead);
                    }
                }

                // Check for Card DDD FID patterns (0500-0522)
                // If these patterns are found, it's likely a Card DDD, not VU DDD
                if (ContainsEFTagPatterns(headerData))
                {
                    // The card block header test runs first, so a large file whose block headers
                    // name one of these files is still classed as a card file.
                    System.Console.WriteLine($"DetectVUDddFile: File contains EF tag patterns, likely Card DDD");
                    return false; // Card DDD
                }

                // Check file size - VU files are typically much larger than Card files
                var fileInfo = new System.IO.FileInfo(filePath);
                // Only files of 50000 bytes or less reach the name checks. For example, a
                // 60000-byte file without card byte pairs counts as a vehicle unit file whatever
                // its name.
                if (fileInfo.Length > 50000)
                {
                    System.Console.WriteLine($"DetectVUDddFile: Large file size ({fileInfo.Length} bytes), likely VU DDD");
                    return true; // VU DDD
                }

                // Check filename patterns for VU-specific naming
                string fileName = System.IO.Path.GetFileName(filePath).ToLowerInvariant();
                // Matching uses the lowercased name without its folders. Vehicle unit words are
                // checked before card words, so a name holding both, such as vu_driver.ddd, counts
                // as a vehicle unit file.
                if (fileName.Contains("vehicle") || fileName.Contains("vu") || fileName.Contains("tach"))
                {
                    System.Console.WriteLine($"DetectVUDddFile: File name '{fileName}' suggests VU DDD");
                    return true; // VU DDD
                }

                // Check for Card-specific naming
                if (fileName.Contains("card") || fileName.Contains("driver") || fileName.Contains("workshop"))
                {
                    System.Console.WriteLine($"DetectVUDddFile: File name '{fileName}' suggests Card DDD");
                    return false; // Card DDD
                }

                System.Console.WriteLine($"DetectVUDddFile: Unable to determine file type with confidence");
                return null; // Uncertain
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"DetectVUDddFile: Error during detection: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Check if data contains Card DDD EF tag patterns (0500-0522)
        /// </summary>
        /// <param name="data">Data to check</param>
        /// <returns>True if Card DDD patterns found</returns>
        private bool ContainsEFTagPatterns(byte[] data)
        {
            // DDD file format: FID (2 bytes, big-endian) + block type (1 byte) + length (2 bytes) + data
            // Card DDD FIDs start with 0x05 (first byte)
            byte[][] efPatterns = {
                new byte[] { 0x05, 0x01 }, // 0501 - Driver card application identification
                new byte[] { 0x05, 0x02 }, // 0502 - Events data  
                new byte[] { 0x05, 0x03 }, // 0503 - Faults data
                new byte[] { 0x05, 0x04 }, // 0504 - Driver activity data
                new byte[] { 0x05, 0x05 }, // 0505 - Vehicles used
                new byte[] { 0x05, 0x06 }, // 0506 - Places data
                new byte[] { 0x05, 0x08 }, // 0508 - Control activity data
                new byte[] { 0x05, 0x0C }, // 050C
                new byte[] { 0x05, 0x0D }, // 050D
                new byte[] { 0x05, 0x20 }, // 0520 - Identification
                new byte[] { 0x05, 0x21 }, // 0521 - Driving licence info
                new byte[] { 0x05, 0x22 }, // 0522 - Specific conditions
            };

            // Look for FID headers in the data
            foreach (var pattern in efPatterns)
            {
                // Each two-byte pair is compared only at block header positions: the walk starts at
                // offset 0 and steps over each block's header and data by its big-endian length, so
                // a pair inside a payload does not match. The first hit returns true.
                for (int i = 0; i <= data.Length - 5; i += 5 + (data[i + 3] << 8 | data[i + 4]))
                {
                    bool match = true;
                    for (int j = 0; j < pattern.Length; j++)
                    {
                        if (data[i + j] != pattern[j])
                        {
                            match = false;
                            break;
                        }
                    }
                    
                    if (match)
                    {
                        System.Console.WriteLine($"Found EF pattern {BitConverter.ToString(pattern)} at offset {i}");
                        return true;
                    }
                }
            }

            // None of the twelve pairs opens a block header in the bytes given.
            return false;
        }
    }
}
