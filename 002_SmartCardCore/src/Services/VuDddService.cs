using SmartCard.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using GeneralParsing;
using VUDddParsingUtilities;
using DddFilesParser;
using VUOverviewParsingUtilities;
using VUActivitiesParsingUtilities;
using VUEventsFaultsParsingUtilities;
using VUDetailedSpeedParsingUtilities;
using VUTechnicalDataParsingUtilities;

namespace SmartCard.Core.Services
{
    /// <summary>
    /// Service class for handling VU DDD (Vehicle Unit) files
    /// </summary>
    public class VUDddService
    {
        /// <summary>
        /// Reads VU DDD file from local path
        /// </summary>
        /// <param name="filePath">Path to the VU DDD file</param>
        /// <returns>Tuple with (Success, FileData, ErrorResponse)</returns>
        public (bool Success, byte[] FileData, ErrorResponse? Error) ReadVUDDDFile(string filePath)
        {
            try
            {
                // Use VUDddFileHandler to read the file
                var vuDddHandler = new VUDddFileHandler();
                byte[] fileData = vuDddHandler.ReadVUDddFile(filePath, string.Empty);

                if (fileData == null)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.FILE_READ_FAILED,
                        Message = "Failed to read VU DDD file",
                        Details = new { FilePath = filePath, Error = "File data is null" }
                    });
                }

                if (fileData.Length == 0)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.FILE_READ_FAILED,
                        Message = "VU DDD file is empty",
                        Details = new { FilePath = filePath, FileSize = fileData.Length }
                    });
                }

                return (true, fileData, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = ErrorCodes.FILE_READ_FAILED,
                    Message = "Failed to read VU DDD file",
                    Details = new { FilePath = filePath, Error = ex.Message }
                });
            }
        }

        /// <summary>
        /// Reads VU DDD file from local path or decodes from Base64 if content is provided
        /// </summary>
        /// <param name="filePath">Path to the VU DDD file (used for metadata when Base64 content is provided)</param>
        /// <param name="base64Content">Optional Base64 encoded file content. If provided, file will be decoded from this content</param>
        /// <returns>Tuple with (Success, FileData, ErrorResponse)</returns>
        public (bool Success, byte[] FileData, ErrorResponse? Error) ReadVUDDDFile(string filePath, string base64Content)
        {
            try
            {
                // Use VUDddFileHandler to read the file (supports Base64 decoding); it reads the path
                // whenever that is not empty, so the path is handed on only when no Base64 is given
                var vuDddHandler = new VUDddFileHandler();
                byte[] fileData = vuDddHandler.ReadVUDddFile(string.IsNullOrEmpty(base64Content) ? filePath : string.Empty, base64Content);

                if (fileData == null)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.FILE_READ_FAILED,
                        Message = "Failed to read VU DDD file",
                        Details = new { FilePath = filePath, HasBase64Content = !string.IsNullOrEmpty(base64Content), Error = "File data is null" }
                    });
                }

                if (fileData.Length == 0)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.FILE_READ_FAILED,
                        Message = "VU DDD file is empty",
                        Details = new { FilePath = filePath, HasBase64Content = !string.IsNullOrEmpty(base64Content), FileSize = fileData.Length }
                    });
                }

                return (true, fileData, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = ErrorCodes.FILE_READ_FAILED,
                    Message = "Failed to read VU DDD file",
                    Details = new { FilePath = filePath, HasBase64Content = !string.IsNullOrEmpty(base64Content), Error = ex.Message }
                });
            }
        }

        /// <summary>
        /// Parses VU DDD file data and extracts information from all sections
        /// </summary>
        /// <param name="vuData">Raw VU DDD file data</param>
        /// <returns>Tuple with (Success, ParsedData, ErrorResponse)</returns>
        public (bool Success, object? ParsedData, ErrorResponse? Error) ParseVUDddData(byte[] vuData)
        {
            try
            {
                if (vuData == null || vuData.Length == 0)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.PARSE_DATA_FAILED,
                        Message = "VU DDD data is null or empty",
                        Details = new { DataLength = vuData?.Length ?? 0 }
                    });
                }

                // Parse Overview section (0x76 0x01)
                var overviewResult = VUOverviewParser.Parse(vuData, startPosition: 2); // Start after 0x76 0x01
                var overviewData = overviewResult.overviewData;
                int currentPos = overviewResult.nextPosition;

                if (overviewData == null)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = ErrorCodes.PARSE_DATA_FAILED,
                        Message = "Failed to parse VU Overview data",
                        Details = new { Section = "Overview" }
                    });
                }

                // Parse Activities sections (0x76 0x02) - may appear multiple times
                var activitiesList = new List<VUActivitiesData>();
                int activityCount = 0;
                
                while (currentPos + 1 < vuData.Length && 
                       vuData[currentPos] == VUParsingConstants.VU_SERVICE_ID && vuData[currentPos + 1] == VUParsingConstants.RESPONSE_TYPE_ACTIVITIES)
                {
                    activityCount++;
                    var activitiesResult = VUActivitiesParser.Parse(vuData, startPosition: currentPos + 2);
                    if (activitiesResult.activitiesData != null)
                    {
                        activitiesList.Add(activitiesResult.activitiesData);
                        currentPos = activitiesResult.nextPosition;
                    }
                    else
                    {
                        Console.WriteLine($"Warning: Failed to parse Activities section #{activityCount}");
                        break;
                    }
                }

                // Parse Events & Faults section (0x76 0x03)
                VUEventsFaultsData? eventsFaultsData = null;
                if (currentPos + 1 < vuData.Length && vuData[currentPos] == VUParsingConstants.VU_SERVICE_ID && vuData[currentPos + 1] == VUParsingConstants.RESPONSE_TYPE_EVENTS_FAULTS)
                {
                    var eventsResult = VUEventsFaultsParser.Parse(vuData, startPosition: currentPos + 2);
                    if (eventsResult.eventsFaultsData != null)
                    {
                        eventsFaultsData = eventsResult.eventsFaultsData;
                        currentPos = eventsResult.nextPosition;
                    }
                }

                // Parse Detailed Speed section (0x76 0x04)
                VUDetailedSpeedData? detailedSpeedData = null;
                if (currentPos + 1 < vuData.Length && vuData[currentPos] == VUParsingConstants.VU_SERVICE_ID && vuData[currentPos + 1] == VUParsingConstants.RESPONSE_TYPE_DETAILED_SPEED)
                {
                    var speedResult = VUDetailedSpeedParser.Parse(vuData, startPosition: currentPos + 2);
                    if (speedResult.detailedSpeedData != null)
                    {
                        detailedSpeedData = speedResult.detailedSpeedData;
                        currentPos = speedResult.nextPosition;
                    }
                }

                // Parse Technical Data section (0x76 0x05)
                VUTechnicalData? technicalData = null;
                if (currentPos + 1 < vuData.Length && vuData[currentPos] == VUParsingConstants.VU_SERVICE_ID && vuData[currentPos + 1] == VUParsingConstants.RESPONSE_TYPE_TECHNICAL_DATA)
                {
                    var technicalResult = VUTechnicalDataParser.Parse(vuData, startPosition: currentPos + 2);
                    if (technicalResult.technicalData != null)
                    {
                        technicalData = technicalResult.technicalData;
                    }
                }

                var result = new
                {
                    source = "VehicleUnit-DDD File",
                    VU_Overview = overviewData,
                    VU_Activities = activitiesList,
                    VU_Activities_Count = activityCount,
                    VU_Events_Faults = eventsFaultsData,
                    VU_Detailed_Speed = detailedSpeedData,
                    VU_Technical_Data = technicalData,
                    Summary = new
                    {
                        FileSize = vuData.Length,
                        ActivitiesSections = activityCount,
                        HasEventsFaults = eventsFaultsData != null,
                        HasDetailedSpeed = detailedSpeedData != null,
                        HasTechnicalData = technicalData != null
                    }
                };

                return (true, result, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = ErrorCodes.PARSE_DATA_FAILED,
                    Message = "Failed to parse VU DDD data",
                    Details = new { Error = ex.Message, DataLength = vuData?.Length ?? 0 }
                });
            }
        }

        /// <summary>
        /// Processes VU DDD file: reads file and parses all VU data (local path only)
        /// </summary>
        /// <param name="filePath">Path to the VU DDD file</param>
        /// <returns>Tuple with (Success, ParsedData, ErrorResponse)</returns>
        public (bool Success, object? ParsedData, ErrorResponse? Error) ProcessVUDddFile(string filePath)
        {
            // Read VU DDD file
            var fileResult = ReadVUDDDFile(filePath);
            if (!fileResult.Success)
            {
                return (false, null, fileResult.Error);
            }

            // Parse VU DDD data
            var parseResult = ParseVUDddData(fileResult.FileData!);
            if (!parseResult.Success)
            {
                return (false, null, parseResult.Error);
            }

            return (true, parseResult.ParsedData, null);
        }

        /// <summary>
        /// Processes VU DDD file: reads file and parses all VU data (local path or Base64)
        /// </summary>
        /// <param name="filePath">Path to the VU DDD file</param>
        /// <param name="base64Content">Optional Base64 encoded file content</param>
        /// <returns>Tuple with (Success, ParsedData, ErrorResponse)</returns>
        public (bool Success, object? ParsedData, ErrorResponse? Error) ProcessVUDddFile(string filePath, string base64Content)
        {
            // Read VU DDD file (supports Base64)
            var fileResult = ReadVUDDDFile(filePath, base64Content);
            if (!fileResult.Success)
            {
                return (false, null, fileResult.Error);
            }

            // Parse VU DDD data
            var parseResult = ParseVUDddData(fileResult.FileData!);
            if (!parseResult.Success)
            {
                return (false, null, parseResult.Error);
            }

            return (true, parseResult.ParsedData, null);
        }

        /// <summary>
        /// Gets file information for debugging purposes
        /// </summary>
        public (bool Success, object? Info, ErrorResponse? Error) GetVUDddFileInfo(string filePath)
        {
            try
            {
                var vuDddHandler = new VUDddFileHandler();
                string fileInfo = vuDddHandler.GetFileInfo(filePath);
                bool? isVuDdd = vuDddHandler.DetectVUDddFile(filePath);

                var info = new
                {
                    BasicInfo = fileInfo,
                    IsVuDddFile = isVuDdd,
                    DetectionResult = isVuDdd.HasValue ? (isVuDdd.Value ? "Likely VU DDD file" : "Likely Card DDD file") : "Unable to determine file type"
                };

                return (true, info, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = ErrorCodes.FILE_READ_FAILED,
                    Message = "Failed to get VU DDD file information",
                    Details = new { FilePath = filePath, Error = ex.Message }
                });
            }
        }
    }
}
