/*
 * Turns a card download into a dictionary of hex strings keyed like "0x0501", then into one nested
 * result shaped by card type. ReadDDDFile loads the dictionary through DddFileHandler and rejects
 * it unless key "0x0501" exists. The caller then passes that dictionary to ProcessDDDData, which
 * parses the shared ICC, chip and identification entries, reads the card type from the first two
 * characters of "0x0501" and hands off to one of four per-type builders. Each builder returns an
 * anonymous object of parsed sections plus a Raw_Data block of the original strings.
 * ModifyDataSource then turns that object into a JSON-element dictionary with a tagged source
 * value, and all failures come back as ErrorResponse values rather than thrown exceptions.
 */
using CardChipIdentificationParsingUtilities;
using CardDrivingLicenceInformationParsingUtilities;
using CardIccParsingUtilities;
using CardIdentificationParsingUtilities;
using ControlActivityParsingUtilities;
using SmartCard.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using DriverActivityUtilities;
using ApplicationIdentificationParsingUtilties;
using SpecificConditionsParsingUtilities;
using eventsRecordsParsingUtilties;
using FaultRecordsParsingUtilities;
using VehiclesUsedParsingUtilities;
using PlacesParsingUtilities;
using CompanyActivityParsingUtilities;
using CalibrationParsingUtilities;
using ControllerActivityParsingUtilities;

namespace SmartCard.Core.Services
{
    /// <summary>
    /// Has no fields, so each call works only on its arguments and leaves nothing behind for the
    /// next call.
    /// </summary>
    public class ESMService
    {
        /// <summary>
        /// Reads and parses a DDD file
        /// </summary>
        public (bool success, Dictionary<string, string> rawData, ErrorResponse error) ReadDDDFile(string filePathWithName = null, string base64EncodedFileContent = null)
        {
            // Any exception thrown while reading becomes the FILE_READ_FAILED response below, so
            // the caller only has to check the success flag.
            try
            {
                var dddFileHandler = new DddFileHandler();
                // Both arguments default to null and are passed through unchanged; choosing
                // between the path and the base64 content happens inside DddFileHandler.
                var rawData = dddFileHandler.ReadRawData(filePathWithName, base64EncodedFileContent);

                // Key "0x0501" is required because ProcessDDDData takes the card type from it and
                // every per-type builder indexes it without checking. A null dictionary is
                // rejected here too, under the same PARSE_DATA_FAILED code that processing
                // failures use later.
                if (rawData == null || !rawData.ContainsKey("0x0501"))
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = "PARSE_DATA_FAILED",
                        Message = "Failed to parse DDD file.",
                        Details = new[] { "0x0501 not found" }
                    });
                }

                // Success returns the dictionary unparsed; parsing only happens when the caller
                // passes it to ProcessDDDData.
                return (true, rawData, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "FILE_READ_FAILED",
                    Message = "Failed to read DDD file",
                    Details = new[] { ex.Message }
                });
            }
        }

        /// <summary>
        /// Processes DDD raw data into card objects
        /// </summary>
        public (bool success, object data, ErrorResponse error) ProcessDDDData(Dictionary<string, string> rawData)
        {
            // Parser exceptions, a missing required key and a too-short hex string are all caught
            // below and reported as PARSE_DATA_FAILED with the exception message, so one bad card
            // file fails the whole result.
            try
            {
                // Parse common data
                var cardIcc = rawData.ContainsKey("0x0002")
                    ? IdentificationOfIntegratedCircuitParser.Parse(rawData["0x0002"])
                    : null;

                var cardChipIdentification = rawData.ContainsKey("0x0005")
                    ? CardChipIdentificationParser.Parse(rawData["0x0005"])
                    : null;

                // The second argument is true only when the type code is "01". This indexes
                // "0x0501" directly, so the dictionary must have passed ReadDDDFile's check;
                // otherwise the lookup throws and the catch reports it.
                var cardIdentificationParsed = rawData.ContainsKey("0x0520")
                    ? CardIdentificationParser.Parse(rawData["0x0520"], rawData["0x0501"].Substring(0, 2) == "01")
                    : null;

                // Determine card type and parse accordingly
                object result = null;
                object identification = null;
                object applicationIdentification = null;
                object cardRawData = null;

                // The first two characters of the "0x0501" hex string pick the builder: for
                // example, "01A3..." gives "01" and the driver path. A string shorter than two
                // characters throws and ends in PARSE_DATA_FAILED.
                var cardType = rawData["0x0501"].Substring(0, 2);
                
                switch (cardType)
                {
                    case "01": // Driver Card
                        result = ProcessDriverCardData(rawData, cardIcc, cardChipIdentification, cardIdentificationParsed,
                            out applicationIdentification, out identification, out cardRawData);
                        break;
                    case "02": // Workshop Card
                        result = ProcessWorkshopCardData(rawData, cardIcc, cardChipIdentification, cardIdentificationParsed,
                            out applicationIdentification, out identification, out cardRawData);
                        break;
                    case "03": // Control Card
                        result = ProcessControlCardData(rawData, cardIcc, cardChipIdentification, cardIdentificationParsed,
                            out applicationIdentification, out identification, out cardRawData);
                        break;
                    case "04": // Company Card
                        result = ProcessCompanyCardData(rawData, cardIcc, cardChipIdentification, cardIdentificationParsed,
                            out applicationIdentification, out identification, out cardRawData);
                        break;
                    // Any other code, such as "00" or "05", stops here with CARD_TYPE_INVALID and
                    // the two-character code as the only detail; no partial result is returned.
                    default:
                        return (false, null, new ErrorResponse
                        {
                            ErrorCode = "CARD_TYPE_INVALID",
                            Message = "Unsupported tachograph card type",
                            Details = new[] { cardType }
                        });
                }

                // Every successful path goes through ModifyDataSource, so callers receive a
                // Dictionary<string, JsonElement> rather than the anonymous object, with "-DDD
                // File" added to source.
                result = ModifyDataSource(result);
                return (true, result, null);
            }
            catch (Exception ex)
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "PARSE_DATA_FAILED",
                    Message = "Failed to process DDD data",
                    Details = new[] { ex.Message }
                });
            }
        }

        /// <summary>
        /// Processes driver card data
        /// </summary>
        private object ProcessDriverCardData(Dictionary<string, string> rawData,
            CardIccIdentification cardIcc,
            CardChipIdentification cardChipIdentification,
            CardIdentification cardIdentificationParsed,
            out object applicationIdentification,
            out object identification,
            out object cardRawData)
        {
            // This path requires "0x0501" and "0x0520": a missing "0x0520" throws
            // KeyNotFoundException on the next line. Every other section is optional and becomes
            // null when its key is absent.
            var driverApplication = DriverApplicationIdentificationParser.Parse(rawData["0x0501"]);
            var driverCardHolder = DriverCardHolderIdentificationParser.Parse(rawData["0x0520"]);
            var drivingLicense = rawData.ContainsKey("0x0521")
                ? CardDrivingLicenceInformationParser.Parse(rawData["0x0521"])
                : null;
            var events = rawData.ContainsKey("0x0502")
                ? EventRecordsParser.Parse(rawData["0x0502"])
                : null;
            var faults = rawData.ContainsKey("0x0503")
                ? FaultRecordsParser.Parse(rawData["0x0503"])
                : null;
            var driverActivity = rawData.ContainsKey("0x0504")
                ? DriverActivityParser.Parse(rawData["0x0504"])
                : null;
            var vehiclesUsed = rawData.ContainsKey("0x0505")
                ? VehiclesUsedParser.Parse(rawData["0x0505"])
                : null;
            var placesRecord = rawData.ContainsKey("0x0506")
                ? PlacesParser.Parse(rawData["0x0506"])
                : null;
            var controlActivity = rawData.ContainsKey("0x0508")
                ? ControlActivityDataParser.Parse(rawData["0x0508"])
                : null;
            var specificConditions = rawData.ContainsKey("0x0522")
                ? SpecificConditionsParser.Parse(rawData["0x0522"])
                : null;

        // Every property is always present: an absent key becomes an empty string through
        // GetRawDataOrEmpty, so the Raw_Data shape is fixed for this card type. "0x0507",
        // "0xC100", "0xC108" and all the "_DS" entries are only copied here, never parsed.
        cardRawData = new
        {
            EF_ICC_0002 = GetRawDataOrEmpty(rawData, "0x0002"),
            EF_IC_0005 = GetRawDataOrEmpty(rawData, "0x0005"),             
            EF_0501 = GetRawDataOrEmpty(rawData, "0x0501"),
            EF_0501_DS = GetRawDataOrEmpty(rawData, "0x0501_DS"),
            EF_0502 = GetRawDataOrEmpty(rawData, "0x0502"),
            EF_0502_DS = GetRawDataOrEmpty(rawData, "0x0502_DS"),
            EF_0503 = GetRawDataOrEmpty(rawData, "0x0503"),
            EF_0503_DS = GetRawDataOrEmpty(rawData, "0x0503_DS"),
            EF_0504 = GetRawDataOrEmpty(rawData, "0x0504"),
            EF_0504_DS = GetRawDataOrEmpty(rawData, "0x0504_DS"),
            EF_0505 = GetRawDataOrEmpty(rawData, "0x0505"),
            EF_0505_DS = GetRawDataOrEmpty(rawData, "0x0505_DS"),
            EF_0506 = GetRawDataOrEmpty(rawData, "0x0506"),
            EF_0506_DS = GetRawDataOrEmpty(rawData, "0x0506_DS"),
            EF_0507 = GetRawDataOrEmpty(rawData, "0x0507"),
            EF_0507_DS = GetRawDataOrEmpty(rawData, "0x0507_DS"),
            EF_0508 = GetRawDataOrEmpty(rawData, "0x0508"),
            EF_0508_DS = GetRawDataOrEmpty(rawData, "0x0508_DS"),
            EF_0520 = GetRawDataOrEmpty(rawData, "0x0520"),
            EF_0520_DS = GetRawDataOrEmpty(rawData, "0x0520_DS"),
            EF_0521 = GetRawDataOrEmpty(rawData, "0x0521"),
            EF_0521_DS = GetRawDataOrEmpty(rawData, "0x0521_DS"),
            EF_0522 = GetRawDataOrEmpty(rawData, "0x0522"),
            EF_0522_DS = GetRawDataOrEmpty(rawData, "0x0522_DS"),
            EF_C100 = GetRawDataOrEmpty(rawData, "0xC100"),
            EF_C108 = GetRawDataOrEmpty(rawData, "0xC108")
        };

            // Pairs the shared card identification with the driver holder details. Both are parsed
            // from "0x0520", which this path requires, so neither is left null for lack of the
            // key.
            identification = new
            {
                CardIdentification = cardIdentificationParsed,
                DriverCardHolderIdentification = driverCardHolder
            };

            applicationIdentification = driverApplication;

            // These property names become the output field names after ModifyDataSource, so
            // renaming one changes the format callers see.
            return new
            {
                source = "DriverCard",
                EF_ICC = cardIcc,
                EF_IC = cardChipIdentification,
                EF_Application_Identification = applicationIdentification,
                EF_Identification = identification,
                EF_Driving_Licence_Info = drivingLicense,
                EF_Events_Data = events,
                EF_Faults_Data = faults,
                EF_Driver_Activity_Data = driverActivity,
                EF_Vehicles_Used = vehiclesUsed,
                EF_Places = placesRecord,
                EF_Control_Activity_Data = controlActivity,
                EF_Specific_Conditions = specificConditions,
                Raw_Data = cardRawData
            };
        }

        /// <summary>
        /// Processes workshop card data
        /// </summary>
        private object ProcessWorkshopCardData(Dictionary<string, string> rawData,
            CardIccIdentification cardIcc,
            CardChipIdentification cardChipIdentification,
            CardIdentification cardIdentificationParsed,
            out object applicationIdentification,
            out object identification,
            out object cardRawData)
        {
            // As on the driver path, "0x0501" and "0x0520" are required here and throw when
            // missing; all other sections fall back to null.
            var workshopApplication = WorkshopApplicationIdentificationParser.Parse(rawData["0x0501"]);
            var workshopCardHolder = WorkshopCardHolderIdentificationParser.Parse(rawData["0x0520"]);

            var events = rawData.ContainsKey("0x0502")
                ? EventRecordsParser.Parse(rawData["0x0502"])
                : null;
            var faults = rawData.ContainsKey("0x0503")
                ? FaultRecordsParser.Parse(rawData["0x0503"])
                : null;
            var driverActivity = rawData.ContainsKey("0x0504")
                ? DriverActivityParser.Parse(rawData["0x0504"])
                : null;

            var vehiclesUsed = rawData.ContainsKey("0x0505")
                ? VehiclesUsedParser.Parse(rawData["0x0505"])
                : null;
            var placesRecord = rawData.ContainsKey("0x0506")
                ? PlacesParser.Parse(rawData["0x0506"])
                : null;
            var controlActivity = rawData.ContainsKey("0x0508")
                ? ControlActivityDataParser.Parse(rawData["0x0508"])
                : null;
            var specificConditions = rawData.ContainsKey("0x0522")
                ? SpecificConditionsParser.Parse(rawData["0x0522"])
                : null;
            // Only the first four hex characters of "0x0509" are read, as a single hex number:
            // "0003..." gives 3 and "0100..." gives 256. An absent key gives 0 rather than null,
            // and a value shorter than four characters throws.
            var calibrationPurpose = rawData.ContainsKey("0x0509")
                ? int.Parse(rawData["0x0509"].Substring(0, 4), NumberStyles.HexNumber)
                : 0;
            var workshopCardCalibrationData = rawData.ContainsKey("0x050A")
                ? CalibrationParser.Parse(rawData["0x050A"]) : null;

            // Extends the driver key list with "0x0509" and "0x050A" and their "_DS" entries, but
            // omits "0x0521", which this path never reads.
            cardRawData = new
            {
                EF_ICC_0002 = GetRawDataOrEmpty(rawData, "0x0002"),
                EF_IC_0005 = GetRawDataOrEmpty(rawData, "0x0005"),
                EF_0501 = GetRawDataOrEmpty(rawData, "0x0501"),
                EF_0501_DS = GetRawDataOrEmpty(rawData, "0x0501_DS"),
                EF_0502 = GetRawDataOrEmpty(rawData, "0x0502"),
                EF_0502_DS = GetRawDataOrEmpty(rawData, "0x0502_DS"),
                EF_0503 = GetRawDataOrEmpty(rawData, "0x0503"),
                EF_0503_DS = GetRawDataOrEmpty(rawData, "0x0503_DS"),
                EF_0504 = GetRawDataOrEmpty(rawData, "0x0504"),
                EF_0504_DS = GetRawDataOrEmpty(rawData, "0x0504_DS"),
                EF_0505 = GetRawDataOrEmpty(rawData, "0x0505"),
                EF_0505_DS = GetRawDataOrEmpty(rawData, "0x0505_DS"),
                EF_0506 = GetRawDataOrEmpty(rawData, "0x0506"),
                EF_0506_DS = GetRawDataOrEmpty(rawData, "0x0506_DS"),
                EF_0507 = GetRawDataOrEmpty(rawData, "0x0507"),
                EF_0507_DS = GetRawDataOrEmpty(rawData, "0x0507_DS"),
                EF_0508 = GetRawDataOrEmpty(rawData, "0x0508"),
                EF_0508_DS = GetRawDataOrEmpty(rawData, "0x0508_DS"),
                EF_0509 = GetRawDataOrEmpty(rawData, "0x0509"),
                EF_0509_DS = GetRawDataOrEmpty(rawData, "0x0509_DS"),
                EF_050A = GetRawDataOrEmpty(rawData, "0x050A"),
                EF_050A_DS = GetRawDataOrEmpty(rawData, "0x050A_DS"),
                EF_0520 = GetRawDataOrEmpty(rawData, "0x0520"),
                EF_0520_DS = GetRawDataOrEmpty(rawData, "0x0520_DS"),
                EF_0522 = GetRawDataOrEmpty(rawData, "0x0522"),
                EF_0522_DS = GetRawDataOrEmpty(rawData, "0x0522_DS"),
                EF_C100 = GetRawDataOrEmpty(rawData, "0xC100"),
                EF_C108 = GetRawDataOrEmpty(rawData, "0xC108")
            };

            identification = new
            {
                CardIdentification = cardIdentificationParsed,
                WorkshopCardHolderIdentification = workshopCardHolder
            };

            applicationIdentification = workshopApplication;

            // Unlike the driver result, this adds EF_Card_Download and EF_Calibration and has no
            // EF_Driving_Licence_Info. EF_Card_Download is an int, so it shows 0 rather than null
            // when its key is missing.
            return new
            {
                source = "WorkshopCard",
                EF_ICC = cardIcc,
                EF_IC = cardChipIdentification,
                EF_Application_Identification = applicationIdentification,
                EF_Identification = identification,
                EF_Card_Download = calibrationPurpose,
                EF_Events_Data = events,
                EF_Faults_Data = faults,
                EF_Driver_Activity_Data = driverActivity,
                EF_Vehicles_Used = vehiclesUsed,
                EF_Places = placesRecord,
                EF_Calibration = workshopCardCalibrationData,
                EF_Control_Activity_Data = controlActivity,
                EF_Specific_Conditions = specificConditions,
                Raw_Data = cardRawData
            };
        }

        /// <summary>
        /// Processes control card data
        /// </summary>
        private object ProcessControlCardData(Dictionary<string, string> rawData,
            CardIccIdentification cardIcc,
            CardChipIdentification cardChipIdentification,
            CardIdentification cardIdentificationParsed,
            out object applicationIdentification,
            out object identification,
            out object cardRawData)
        {
            // Only "0x0501" is required on this path; holder identification and activity are
            // optional. Activity comes from "0x050C" through ControllerActivityParser, not from
            // "0x0508" as on the driver and workshop paths.
            var controlApplication = ControlApplicationIdentificationParser.Parse(rawData["0x0501"]);
            var controlCardHolder = rawData.ContainsKey("0x0520")
                ? ControlCardHolderIdentificationParser.Parse(rawData["0x0520"])
                : null; 

            var controlActivity = rawData.ContainsKey("0x050C")
           ? ControllerActivityParser.Parse(rawData["0x050C"]) : null;

            // Raw_Data lists only the keys this card type uses, so any other entries in the file
            // are left out of the output.
            cardRawData = new
            {
                EF_ICC_0002 = GetRawDataOrEmpty(rawData, "0x0002"),
                EF_IC_0005 = GetRawDataOrEmpty(rawData, "0x0005"),
                EF_0501 = GetRawDataOrEmpty(rawData, "0x0501"),
                EF_0501_DS = GetRawDataOrEmpty(rawData, "0x0501_DS"),
                EF_0520 = GetRawDataOrEmpty(rawData, "0x0520"),
                EF_0520_DS = GetRawDataOrEmpty(rawData, "0x0520_DS"),
                EF_050C = GetRawDataOrEmpty(rawData, "0x050C"),
                EF_050C_DS = GetRawDataOrEmpty(rawData, "0x050C_DS"),
                EF_C100 = GetRawDataOrEmpty(rawData, "0xC100"),
                EF_C108 = GetRawDataOrEmpty(rawData, "0xC108")
            };

            identification = new
            {
                CardIdentification = cardIdentificationParsed,
                ControlCardHolderIdentification = controlCardHolder
            };

            applicationIdentification = controlApplication;

            return new
            {
                source = "ControlCard",
                EF_ICC = cardIcc,
                EF_IC = cardChipIdentification,
                EF_Application_Identification = applicationIdentification,
                EF_Identification = identification,
                EF_Control_Activity_Data = controlActivity,
                Raw_Data = cardRawData
            };
        }

        /// <summary>
        /// Processes company card data
        /// </summary>
        private object ProcessCompanyCardData(Dictionary<string, string> rawData,
            CardIccIdentification cardIcc,
            CardChipIdentification cardChipIdentification,
            CardIdentification cardIdentificationParsed,
            out object applicationIdentification,
            out object identification,
            out object cardRawData)
        {
            // Follows the control path: only "0x0501" is required, and activity is read from
            // "0x050D" when present.
            var companyApplication = CompanyApplicationIdentificationParser.Parse(rawData["0x0501"]);
            var companyCardHolder = rawData.ContainsKey("0x0520")
                ? CompanyCardHolderIdentificationParser.Parse(rawData["0x0520"])
                : null;

            var companyActivity = rawData.ContainsKey("0x050D")
                ? CompanyActivityParser.Parse(rawData["0x050D"])
                : null;

            cardRawData = new
            {
                EF_ICC_0002 = GetRawDataOrEmpty(rawData, "0x0002"),
                EF_IC_0005 = GetRawDataOrEmpty(rawData, "0x0005"),
                EF_0501 = GetRawDataOrEmpty(rawData, "0x0501"),
                EF_0501_DS = GetRawDataOrEmpty(rawData, "0x0501_DS"),
                EF_0520 = GetRawDataOrEmpty(rawData, "0x0520"),
                EF_0520_DS = GetRawDataOrEmpty(rawData, "0x0520_DS"),
                EF_050D = GetRawDataOrEmpty(rawData, "0x050D"),
                EF_050D_DS = GetRawDataOrEmpty(rawData, "0x050D_DS"),
                EF_C100 = GetRawDataOrEmpty(rawData, "0xC100"),
                EF_C108 = GetRawDataOrEmpty(rawData, "0xC108")
            };

            identification = new
            {
                CardIdentification = cardIdentificationParsed,
                CompanyCardHolderIdentification = companyCardHolder
            };

            applicationIdentification = companyApplication;

            return new
            {
                source = "CompanyCard",
                EF_ICC = cardIcc,
                EF_IC = cardChipIdentification,
                EF_Application_Identification = applicationIdentification,
                EF_Identification = identification,
                EF_Company_Activity_Data = companyActivity,
                Raw_Data = cardRawData
            };
        }

        /// <summary>
        /// Gets the raw data for a specific key or returns empty string if not found
        /// </summary>
        private string GetRawDataOrEmpty(Dictionary<string, string> rawData, string key)
        {
            // Used for every Raw_Data property, so a missing key yields an empty string instead of
            // a KeyNotFoundException.
            return rawData.ContainsKey(key) ? rawData[key] : string.Empty;
        }

        /// <summary>
        /// Round-trips the anonymous result through System.Text.Json so the source value can be
        /// rewritten, because anonymous-type properties are read-only.
        /// </summary>
        private object ModifyDataSource(object responseData)
        {
            if (responseData is null) return null;

            // Default serializer options keep the C# property names as written and turn null
            // sections into JSON null. The using declaration disposes the document when the method
            // returns.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(responseData));
            var root = doc.RootElement;

            var modified = new Dictionary<string, JsonElement>();

            // Only top-level properties are visited; nested sections such as Raw_Data are copied
            // whole.
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name == "source")
                {
                    // "DriverCard" becomes "DriverCard-DDD File". The new value is made by
                    // deserializing a quoted string into a standalone JsonElement, so it does not
                    // depend on doc staying alive.
                    modified["source"] = JsonSerializer.Deserialize<JsonElement>($"\"{prop.Value.GetString()}-DDD File\"");
                }
                else
                {
                    // Clone is required because elements read from doc become unusable once doc is
                    // disposed at the end of the method.
                    modified[prop.Name] = prop.Value.Clone();
                }
            }

            // When serialized, the dictionary gives the same fields as the original object, with
            // only source changed.
            return modified;
        }



    }
}
