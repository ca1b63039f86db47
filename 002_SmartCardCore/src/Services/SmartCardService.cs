/*
 * Reads EU tachograph cards through an injected ISmartCardDriver and reports every outcome as a
 * (success, payload, ErrorResponse) tuple. Both public reading operations run in the same order.
 * They initialize the driver, connect, and read files 0x0002, 0x0005 and 0x0501. They take the
 * card type from the first two characters of the 0x0501 data and verify a PIN for workshop cards
 * ("02") before reading further. CheckStatusOfCardAndReadBasicInfo decodes a few identification
 * files into one anonymous object, while DownloadAllFromCard collects raw file contents keyed by
 * file tag, fills that dictionary through ReadCardFiles, and hands it to DddFileHandler for Base64
 * output and an optional file on disk. The driver connection is shared state, so every path must
 * end with Disconnect.
 */
using GeneralParsing;
using Microsoft.Extensions.Logging;
using SmartCard.Core.Drivers;
using SmartCard.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace SmartCard.Core.Services
{
    /// <summary>
    /// Holds no state besides the injected driver and logger. Calls on one instance share the same
    /// driver, so two reads running at once would interleave their Connect and Disconnect calls.
    /// </summary>
    public class SmartCardService
    {
        /// <summary>
        /// All reader work goes through _driver: initialization, connection, file reads, PIN checks
        /// and the DDD output folder. This class only sequences those calls and shapes their
        /// results.
        /// </summary>
        private readonly ISmartCardDriver _driver;
        private readonly ILogger _logger;
        /// <summary>
        /// Neither argument is checked here, so a null driver or logger only shows up as a
        /// NullReferenceException on first use.
        /// </summary>
        public SmartCardService(ISmartCardDriver driver, ILogger logger)
        {
            _driver = driver;
            _logger = logger;
        }

        /// <summary>
        /// It does not initialize or connect the driver itself. It logs the driver's own
        /// CheckCardStatus outcome and returns that tuple unchanged. The failure log reads the
        /// message with ?., so a null error logs an empty message instead of throwing.
        /// </summary>
        public (bool success, string cardType, ErrorResponse error) CheckCardStatus()
        {
            _logger.LogInformation("SmartCardService.CheckCardStatus: Starting...");
            var result = _driver.CheckCardStatus();

            if (result.success)
            {
                _logger.LogInformation($"SmartCardService.CheckCardStatus: Card detected with type {result.cardType}");
            }
            else
            {
                _logger.LogError($"SmartCardService.CheckCardStatus: Failed - {result.error?.Message}");
            }

            return result;
        }

        /// <summary>
        /// Reads and decodes the card's identity files in one session. userPinCode matters only for
        /// workshop cards: when given, it must verify or the call fails, and when absent the files
        /// are still read. Failures on 0x0002, 0x0005 or 0x0501 abort the call, while failures on
        /// 0xC100 or 0x0520 are only logged and leave their response fields null.
        /// </summary>
        public (bool success, object data, ErrorResponse error) CheckStatusOfCardAndReadBasicInfo(string userPinCode = null)
        {
            _logger.LogInformation("SmartCardService.CheckStatusOfCardAndReadBasicInfo: Starting...");

            // Initialize and Connect sit outside the try, so their failures return without
            // reaching the finally block's Disconnect.
            if (!_driver.Initialize())
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "READER_001",
                    Message = $"Failed to initialize the smart card reader",
                    Details = new { Location = nameof(CheckStatusOfCardAndReadBasicInfo), Service = "SmartCardReader" }
                });
            }

            // statusCode is the reader's return code. It is copied into Details so callers can
            // tell different connect failures apart.
            if (!_driver.Connect(out int statusCode))
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "READER_CONNECT_FAILED",
                    Message = "Failed to connect to the smart card reader",
                    Details = new { ReaderReturnCode = statusCode, Location = nameof(CheckStatusOfCardAndReadBasicInfo), Service = "SmartCardReader" }
                });
            }

            // Every return inside this try, including the early error returns, passes through the
            // finally block, which disconnects the card.
            try
            {
                // ReadFile takes the two bytes of the file identifier, so (0x00, 0x02) is file
                // 0x0002. The signature output is not used anywhere in this method.
                var (iccIdReadSuccess, iccIdRawData, iccIdDigitalSignature, iccIdError) = _driver.ReadFile(0x00, 0x02);
                if (!iccIdReadSuccess)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = "CARD_READ_FAILED",
                        Message = "Failed to read ICC identification file (EF_0002)",
                        Details = new { FileId = "0x0002", Location = nameof(CheckStatusOfCardAndReadBasicInfo), OriginalError = iccIdError?.Message }
                    });
                }

                var (identReadSuccess, identRawData, identDigitalSignature, identError) = _driver.ReadFile(0x00, 0x05);
                if (!identReadSuccess)
                {
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = "CARD_READ_FAILED",
                        Message = "Failed to read IC identification file (EF_0005)",
                        Details = new { FileId = "0x0005", Location = nameof(CheckStatusOfCardAndReadBasicInfo), OriginalError = identError?.Message }
                    });
                }

                // The driver's own error for 0x0501 is returned as is rather than wrapped in
                // CARD_READ_FAILED like the two reads above.
                var (appIdReadSuccess, appIdRawData, appIdDigitalSignature, appIdError) = _driver.ReadFile(0x05, 0x01);
                if (!appIdReadSuccess)
                {
                    return (false, null, appIdError);
                }

                // The card type is the first two characters of the application identification
                // data, so data starting "02" gives "02" (workshop). Data shorter than two
                // characters makes Substring throw, which the catch below reports as
                // UNEXPECTED_ERROR.
                var cardType = appIdRawData.Substring(0, 2);
                // This value only feeds the completion log. It stays false solely for a workshop
                // card read without a PIN.
                var pinVerified = false;

                // Workshop cards get the card type first and depends on it, are we going to verify the PIN code
                if (cardType == "02")
                {
                    // A null or empty PIN skips verification, so a workshop card can still be read
                    // here without one. DownloadAllFromCard rejects that same case with
                    // AUTH_MISSING_PIN.
                    if (!string.IsNullOrEmpty(userPinCode))
                    {
                        var (pinSuccess, pinData, pinError) = _driver.VerifyPin(userPinCode);
                        if (!pinSuccess)
                        {
                            _driver.Disconnect();

                            // Extract attempt counter if available
                            if (pinError.Details != null && pinError.Details.ToString().Contains("63C"))
                            {
                                // The driver's Details text is searched for "63C", the status
                                // family whose last hex digit is the retry counter (0x63CN).
                                // Details containing "63C2", for example, passes that whole text
                                // to GetLastCharOfSW, and its result is reported as
                                // attemptCounter. Both branches here use AUTH_INVALID_PIN, whereas
                                // DownloadAllFromCard gives the counter case its own code.
                                return (false, null, new ErrorResponse
                                {
                                    ErrorCode = "AUTH_INVALID_PIN",
                                    Message = "Failed to verify PIN code for Workshop Card access (see attemptCounter)",
                                    Details = new
                                    {
                                        CardType = "02",
                                        attemptCounter = GeneralParsingUtilities.GetLastCharOfSW(
                                            pinError.Details.ToString()
                                        ),
                                    }
                                });
                            }
                            // Any other verification failure gets no counter, including one whose
                            // Details is null.
                            return (false, null, new ErrorResponse
                            {
                                ErrorCode = "AUTH_INVALID_PIN",
                                Message = "Failed to verify PIN code for Workshop Card access",
                                Details = new { CardType = "02" }
                            });
                        }
                        pinVerified = true;
                    }
                }
                else
                {
                    // Every non-workshop code skips PIN handling, including unknown codes. Unknown
                    // codes are rejected only later, by the application switch, after all
                    // remaining reads.
                    pinVerified = true; // No PIN needed for other card types
                }

                object extendedSerialNumber = null;
                // EF_C100 is optional here and is read without signature checking. On failure
                // extendedSerialNumber stays null and is returned as null.
                var (eSNSuccess, eSNRawData, eSNDigitalSignature, eSNError) = _driver.ReadFile(0xC1, 0x00);
                if (eSNSuccess)
                {
                    extendedSerialNumber = eSNRawData;
                }
                else
                {
                    _logger.LogWarning("SmartCardService.CheckStatusOfCardAndReadBasicInfo: Failed to read EF_C100 file, continuing without it. Error: {error}", eSNError?.Message);
                }
                object cardIdentificationDecoded = null;// General card identification decoded data, 
                    //the general Card identification data is read in all card types, 
                    //but the CardHolderIdentification decoded data is specific to each card type and is read separately
                var (generalIdentReadSuccess, generalIdentRawData, generalIdentDigitalSignature, generalIdentError) = _driver.ReadFile(0x05, 0x20);
                if (generalIdentReadSuccess)
                {
                    // The shared parser receives a flag that is true only for driver cards ("01").
                    // Each card-holder parser below reads the same 0x0520 data. This switch has no
                    // default, so an unknown type leaves cardIdentificationDecoded null, although
                    // the later switch rejects that type anyway.
                    var cardIdentification = CardIdentificationParsingUtilities.CardIdentificationParser.Parse(generalIdentRawData, cardType== "01");
                    //Specific parsie for the cardType read at the begining databyte
                    switch (cardType)
                    {
                        case "01":
                            var driverCardHolderIdentification = CardIdentificationParsingUtilities.DriverCardHolderIdentificationParser.Parse(generalIdentRawData);
                            cardIdentificationDecoded = new { CardIdentification = cardIdentification, DriverCardHolderIdentification = driverCardHolderIdentification };
                            break;
                        case "02":
                            var workshopCardHolderIdentification = CardIdentificationParsingUtilities.WorkshopCardHolderIdentificationParser.Parse(generalIdentRawData);
                            cardIdentificationDecoded = new { CardIdentification = cardIdentification, WorkshopCardHolderIdentification = workshopCardHolderIdentification };
                            break;
                        case "03":
                            var controlCardHolderIdentification = CardIdentificationParsingUtilities.ControlCardHolderIdentificationParser.Parse(generalIdentRawData);
                            cardIdentificationDecoded = new { CardIdentification = cardIdentification, ControlCardHolderIdentification = controlCardHolderIdentification };
                            break;
                        case "04":
                            var companyCardHolderIdentification = CardIdentificationParsingUtilities.CompanyCardHolderIdentificationParser.Parse(generalIdentRawData);
                            cardIdentificationDecoded = new { CardIdentification = cardIdentification, CompanyCardHolderIdentification = companyCardHolderIdentification };
                            break;
                    }
                }
                else
                {
                    _logger.LogWarning("SmartCardService.CheckStatusOfCardAndReadBasicInfo: Failed to read 0x0520 file, continuing without it. Error: {error}", generalIdentError?.Message);
                }


                // These two parses use the mandatory 0x0002 and 0x0005 data read successfully
                // above. A parser exception ends in the catch as UNEXPECTED_ERROR.
                var cardIccIdentification = CardIccParsingUtilities.IdentificationOfIntegratedCircuitParser.Parse(iccIdRawData);

                var cardChipIdentification = CardChipIdentificationParsingUtilities.CardChipIdentificationParser.Parse(identRawData);

                // Parse specific file based on card type
                object applicationIdentificationDecoded = null;
                // This switch is the only place in this method where the card type is checked. Its
                // default returns CARD_TYPE_INVALID only after every file read and parse above has
                // run.
                switch (cardType)
                {
                    case "01": // Driver Card
                        applicationIdentificationDecoded = ApplicationIdentificationParsingUtilties.DriverApplicationIdentificationParser.Parse(appIdRawData);
                        break;
                    case "02": // Workshop Card
                        applicationIdentificationDecoded = ApplicationIdentificationParsingUtilties.WorkshopApplicationIdentificationParser.Parse(appIdRawData);
                        break;
                    case "03": // Control Card
                        applicationIdentificationDecoded = ApplicationIdentificationParsingUtilties.ControlApplicationIdentificationParser.Parse(appIdRawData);
                        break;
                    case "04": // Company Card
                        applicationIdentificationDecoded = ApplicationIdentificationParsingUtilties.CompanyApplicationIdentificationParser.Parse(appIdRawData);
                        break;

                    default:
                        return (false, null, new ErrorResponse
                        {
                            ErrorCode = "CARD_TYPE_INVALID",
                            Message = $"Unsupported tachograph card type",
                            Details = new { CardTypeId = cardType, Location = nameof(CheckStatusOfCardAndReadBasicInfo) }
                        });
                }

                // Build response
                var combinedResponse = new
                {
                    typeOfTachographCard = cardType,
                    EF_ICC = cardIccIdentification,
                    EF_IC = cardChipIdentification,
                    EF_Application_Identification = applicationIdentificationDecoded,
                    EF_Identification = cardIdentificationDecoded,
                    EF_C100 = extendedSerialNumber,
                };

                // pinVerified separates a workshop card read without a PIN from one whose PIN was
                // checked. It is logged but not included in the response.
                _logger.LogInformation($"SmartCardService.CheckStatusOfCardAndReadBasicInfo: Completed successfully. Card Type = {cardType}, PIN Verified = {pinVerified}");
                return (true, combinedResponse, null);
            }
            catch (Exception ex)
            {
                // Any exception from the driver or a parser becomes UNEXPECTED_ERROR carrying only
                // its type name and message. The full exception goes to the log.
                _logger.LogError(ex, "SmartCardService.CheckStatusOfCardAndReadBasicInfo: Exception occurred");
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "UNEXPECTED_ERROR",
                    Message = $"Unexpected error: {ex.Message}",
                    Details = new { Location = nameof(CheckStatusOfCardAndReadBasicInfo), ExceptionType = ex.GetType().Name }
                });
            }
            finally
            {
                _driver.Disconnect();
            }
        }

        /// <summary>
        /// Reads every file listed for the card type into a tag-keyed dictionary and turns it into
        /// DDD content. There is no try/finally here, so each early return calls Disconnect itself,
        /// and a catch disconnects before passing an exception on.
        /// A workshop card without a PIN is refused. saveToDisk controls only whether a file is
        /// written; the Base64 payload is produced either way.
        /// </summary>
        public (bool success, object data, ErrorResponse error) DownloadAllFromCard(string userPinCode = null, bool saveToDisk = true)
        {
            _logger.LogInformation("SmartCardService.DownloadAllFromCard: Starting...");

            if (!_driver.Initialize())
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "READER_001",
                    Message = $"Failed to initialize the smart card reader",
                    Details = new { Location = nameof(DownloadAllFromCard), Service = "SmartCardReader" }
                });
            }

            // Connect failures here report the reader code without the Service field used by the
            // basic-info method.
            if (!_driver.Connect(out int statusCode))
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "READER_CONNECT_FAILED",
                    Message = $"Failed to connect to the smart card reader",
                    Details = new { ReaderReturnCode = statusCode, Location = nameof(DownloadAllFromCard) }
                });
            }

            // An exception from a read, the PIN check or the card type below is passed on only
            // after the card is disconnected, as the returns inside do it.
            Dictionary<string, string> rawData;
            string cardType;
            try
            {
                // Read ICC
                var (iccReadSuccess, iccRawData, iccDigitalSignature, iccError) = _driver.ReadFile(0x00, 0x02);

                // Failures of the three mandatory reads return the driver's error object unchanged.
                // Disconnect comes first because nothing later releases the connection.
                if (!iccReadSuccess)
                {
                    _driver.Disconnect();
                    return (false, null, iccError);
                }

                // Read Identification
                var (identReadSuccess, identRawData, identDigitalSignature, identError) = _driver.ReadFile(0x00, 0x05);

                if (!identReadSuccess)
                {
                    _driver.Disconnect();
                    return (false, null, identError);
                }

                // Read Application Identification
                var (appIdReadSuccess, appIdRawData, appIdDigitalSignature, appIdError) = _driver.ReadFile(0x05, 0x01, verifySignature: true);

                // 0x0501 is read with verifySignature: true, unlike the two reads above, so a
                // signature it returns can be stored beside the data.
                if (!appIdReadSuccess)
                {
                    _driver.Disconnect();
                    return (false, null, appIdError);
                }

                // Initialize raw data dictionary
                rawData = new Dictionary<string, string>
            {
                { "0x0002", iccRawData },
                { "0x0005", identRawData },
                { "0x0501", appIdRawData }
            };

                // Add Application ID signature if available
                if (!string.IsNullOrEmpty(appIdDigitalSignature))
                {
                    // Signatures are stored under the file tag plus "_DS": the data sits under
                    // "0x0501" and its signature under "0x0501_DS". A null or empty signature adds no
                    // key.
                    rawData["0x0501_DS"] = appIdDigitalSignature;
                }

                // Determine card type
                cardType = appIdRawData.Substring(0, 2);

                // The card type comes from the first two characters of the 0x0501 data. A string
                // shorter than two characters lets Substring's exception reach the caller, after
                // the catch below disconnects.
                if (cardType == "02")
                {
                    // Workshop cards MUST have a PIN code
                    if (string.IsNullOrEmpty(userPinCode))
                    {
                        // Every early return from here on disconnects first, matching the reads above.
                        _driver.Disconnect();
                        return (false, null, new ErrorResponse
                        {
                            ErrorCode = "AUTH_MISSING_PIN",
                            Message = "PIN code is required for Workshop Card access",
                            Details = new { CardType = cardType }
                        });
                    }

                    // The PIN is verified before ReadCardFiles, so the workshop files are read in the
                    // verified session.
                    var (pinSuccess, pinData, pinError) = _driver.VerifyPin(userPinCode);
                    if (!pinSuccess)
                    {
                        _driver.Disconnect();
                        //pinError.Details is formatted as follows: 0x63CN N is the retry counter (0..15)
                        if (pinError.Details != null && pinError.Details.ToString().Contains("63C"))
                        {
                            // Status text containing "63C" gets its own code,
                            // AUTH_INVALID_PIN_WITH_COUNTER, and carries attemptCounter from
                            // GetLastCharOfSW. Other failures, or a null Details, fall through to
                            // plain AUTH_INVALID_PIN.
                            return (false, null, new ErrorResponse
                            {
                                ErrorCode = "AUTH_INVALID_PIN_WITH_COUNTER",
                                Message = "Failed to verify PIN code for Workshop Card access(see attemptCounter)",
                                Details = new { CardType = "02", attemptCounter = GeneralParsingUtilities.GetLastCharOfSW(pinError.Details.ToString())}
                            });
                        }
                        return (false, null, new ErrorResponse
                        {
                            ErrorCode = "AUTH_INVALID_PIN",
                            Message = "Failed to verify PIN code for Workshop Card access",
                            Details = new { CardType = "02" }
                        });
                    }
                }

                // Read all card files
                if (!ReadCardFiles(cardType, rawData))
                {
                    // On this path the card is released before the error is returned; rawData is
                    // simply discarded.
                    _driver.Disconnect();
                    return (false, null, new ErrorResponse
                    {
                        ErrorCode = "CARD_READ_FAILED",
                        Message = "Failed to read all required files from card",
                        Details = new { CardType = cardType }
                    });
                }

                // The card is released once all reads are done. Everything after this works only on
                // the in-memory dictionary, and files that failed in ReadCardFiles are just absent
                // from it, so a partial dictionary still goes on to DDD generation.
                _driver.Disconnect();
            }
            catch
            {
                _driver.Disconnect();
                throw;
            }

            // Generate DDD content in memory
            string dddContent = null;
            try
            {
                // A generation failure is logged and returned as an error, so no success carries
                // DddFileContent null.
                var dddHandler = new DddFileHandler();
                var dddBytes = dddHandler.GenerateDddContentInMemory(rawData);
                // Converting to Base64 lets the binary DDD bytes travel as text in the anonymous
                // response object.
                dddContent = Convert.ToBase64String(dddBytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to generate DDD content: " + ex.Message, Array.Empty<object>());
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "UNEXPECTED_ERROR",
                    Message = "Failed to generate DDD content",
                    Details = new { Location = nameof(DownloadAllFromCard), Error = ex.Message }
                });
            }

            // Save to disk if requested
            if (saveToDisk)
            {
                try
                {
                    // The file is written from the same rawData but separately from the in-memory
                    // content, so one can fail while the other succeeds. Write errors become
                    // warnings and never change the result.
                    SaveCardDataAsDdd(rawData, cardType);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Failed to save DDD file: {ex.Message}", Array.Empty<object>());
                }
            }

            // The raw dictionary itself is not returned; callers get only the Base64 DDD content.
            var response = new
            {
                DddFileContent = dddContent
            };

            _logger.LogInformation("SmartCardService.DownloadAllFromCard: Completed successfully");
            return (true, response, null);
        }

        /// <summary>
        /// Accepts exactly the four codes handled by the switches in this class. Anything else,
        /// such as null, "1" or "05", returns false.
        /// </summary>
        public bool IsValidCardType(string cardType)
        {
            switch (cardType)
            {
                case "01":
                case "02":
                case "03":
                case "04":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds each file it reads to rawData under a tag built from its two identifier bytes, plus
        /// a "_DS" entry when the driver returns a signature. Common files are read for every type,
        /// then blocks chosen by cardType add more. Workshop cards get both the driver list and
        /// their own two files. A failed read is logged and skipped, and the method returns true
        /// whatever the individual reads did.
        /// </summary>
        private bool ReadCardFiles(string cardType, Dictionary<string, string> rawData)
        {
            // Common files for all card types
            var commonFiles = new[]
            {
            (0x05, 0x20), // Card Identification
            (0xC1, 0x00), // Extended Serial number
            (0xC1, 0x08)
        };

            // The tuples hold ints, hence the casts to byte for ReadFile; every listed value fits
            // in a byte.
            foreach (var (fileIdHigh, fileIdLow) in commonFiles)
            {
                var readResult = _driver.ReadFile((byte)fileIdHigh, (byte)fileIdLow, verifySignature: true);
                if (readResult.success)
                {
                    // X2 gives two uppercase hex digits per byte, so (0x05, 0x20) becomes "0x0520"
                    // and (0xC1, 0x08) becomes "0xC108". These match the literal keys used
                    // elsewhere. The indexer replaces an existing key instead of throwing on a
                    // duplicate.
                    var tag = $"0x{fileIdHigh:X2}{fileIdLow:X2}";
                    rawData[tag] = readResult.data;

                    if (!string.IsNullOrEmpty(readResult.digitalSignature))
                    {
                        rawData[tag + "_DS"] = readResult.digitalSignature;
                    }
                }
                else
                {
                    _logger.LogError($"Failed to read file 0x{fileIdHigh:X2}{fileIdLow:X2}");
                }
            }


            // Driver-specific files
            if (cardType == "01" || cardType == "02")
            {
                // Read for driver and workshop cards alike, with the same tag and signature
                // handling as the common loop.
                var driverFiles = new[]
                {
                (0x05, 0x02),
                (0x05, 0x03),
                (0x05, 0x04),
                (0x05, 0x05),
                (0x05, 0x06),
                (0x05, 0x07),
                (0x05, 0x08),
                (0x05, 0x22)
            };

                foreach (var (fileIdHigh, fileIdLow) in driverFiles)
                {
                    var readResult = _driver.ReadFile((byte)fileIdHigh, (byte)fileIdLow, verifySignature: true);
                    if (readResult.success)
                    {
                        var tag = $"0x{fileIdHigh:X2}{fileIdLow:X2}";
                        rawData[tag] = readResult.data;
                        if (!string.IsNullOrEmpty(readResult.digitalSignature))
                        {
                            rawData[tag + "_DS"] = readResult.digitalSignature;
                        }
                    }
                    else
                    {
                        _logger.LogError($"Failed to read file 0x{fileIdHigh:X2}{fileIdLow:X2}");
                    }
                }
            }

            // 0x0521 is added only for driver cards, not workshop cards, even though both share
            // the list above.
            if (cardType == "01")
            {
                var specificResult = _driver.ReadFile(0x05, 0x21, verifySignature: true);
                if (specificResult.success)
                {
                    rawData["0x0521"] = specificResult.data;
                    if (!string.IsNullOrEmpty(specificResult.digitalSignature))
                    {
                        rawData["0x0521_DS"] = specificResult.digitalSignature;
                    }
                }
                else
                {
                    _logger.LogError("Failed to read file 0x0521");
                }
            }

            // Workshop-specific files
            if (cardType == "02")
            {
                // These two files are read only after the PIN check in DownloadAllFromCard has
                // passed.
                var workshopFiles = new[]
                {
                (0x05, 0x09),
                (0x05, 0x0A)
            };

                foreach (var (fileIdHigh, fileIdLow) in workshopFiles)
                {
                    var readResult = _driver.ReadFile((byte)fileIdHigh, (byte)fileIdLow, verifySignature: true);
                    if (readResult.success)
                    {
                        var tag = $"0x{fileIdHigh:X2}{fileIdLow:X2}";
                        rawData[tag] = readResult.data;
                        if (!string.IsNullOrEmpty(readResult.digitalSignature))
                        {
                            rawData[tag + "_DS"] = readResult.digitalSignature;
                        }
                    }
                    else
                    {
                        _logger.LogError($"Failed to read file 0x{fileIdHigh:X2}{fileIdLow:X2}");
                    }
                }
            }

            // Control-specific files
            if (cardType == "03")
            {
                // Control cards get a single extra file, stored under the literal tag "0x050C".
                var controlResult = _driver.ReadFile(0x05, 0x0C, verifySignature: true);
                if (controlResult.success)
                {
                    rawData["0x050C"] = controlResult.data;
                    if (!string.IsNullOrEmpty(controlResult.digitalSignature))
                    {
                        rawData["0x050C_DS"] = controlResult.digitalSignature;
                    }
                }
                else
                {
                    _logger.LogError("Failed to read file 0x050C");
                }
            }

            // Company-specific files
            if (cardType == "04")
            {
                // Company cards get a single extra file, stored under the literal tag "0x050D".
                var companyResult = _driver.ReadFile(0x05, 0x0D, verifySignature: true);
                if (companyResult.success)
                {
                    rawData["0x050D"] = companyResult.data;
                    if (!string.IsNullOrEmpty(companyResult.digitalSignature))
                    {
                        rawData["0x050D_DS"] = companyResult.digitalSignature;
                    }
                }
                else
                {
                    _logger.LogError("Failed to read file 0x050D");
                }
            }

            // The method returns once every listed read has been attempted. Callers can tell which
            // files failed only from the keys missing in rawData.
            return true;
        }

        /// <summary>
        /// Passes a filled raw-data dictionary to ESMService.ProcessDDDData and returns its tuple
        /// unchanged. Any exception becomes PARSE_DATA_FAILED with the exception message in
        /// Details.
        /// </summary>
        private (bool success, object data, ErrorResponse error) ProcessCardData(
            Dictionary<string, string> rawData)
        {
            try
            {
                var esmService = new ESMService();
                return esmService.ProcessDDDData(rawData);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to process card data: " + ex.Message, Array.Empty<object>());
                return (false, null, new ErrorResponse
                {
                    ErrorCode = "PARSE_DATA_FAILED",
                    Message = "Failed to process card data",
                    Details = new { Error = ex.Message }
                });
            }
        }

        /// <summary>
        /// Writes rawData to a new .ddd file under the folder supplied by the driver. Exceptions
        /// are not caught here; they reach DownloadAllFromCard, which logs them as warnings.
        /// </summary>
        private void SaveCardDataAsDdd(Dictionary<string, string> rawData, string cardType)
        {
            var outputPath = string.Empty;


            var dddHandler = new DddFileHandler();

            outputPath = _driver.GetDddFilesPath();

            // Generate filename
            var cardTypeStr = cardType switch
            {
                "01" => "DriverCard",
                "04" => "CompanyCard",
                "03" => "ControlCard",
                "02" => "WorkshopCard",
                _ => string.Empty
            };

            // For a known type, the name has the form type_yyyyMMdd_HHmmss_xxxxxxxx.ddd, using
            // local time and eight hex digits from a new GUID, for example
            // DriverCard_<timestamp>_<8 hex>.ddd. The GUID part keeps two downloads in the same
            // second from sharing a name. An unknown type leaves outputPath equal to the path from
            // GetDddFilesPath, and that path is then used as the file path.
            if (!string.IsNullOrEmpty(cardTypeStr))
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The "N" format gives 32 hex digits without hyphens, so taking the first 8 is
                // always in range.
                var random = Guid.NewGuid().ToString("N").Substring(0, 8);
                outputPath = Path.Combine(outputPath, $"{cardTypeStr}_{timestamp}_{random}.ddd");
            }

            // Ensure directory exists
            var directory = Path.GetDirectoryName(outputPath);
            // The parent of the final path is created when it is missing, so the driver's folder
            // need not exist beforehand. CreateDirectory also creates any missing intermediate
            // folders.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Create DDD file
            dddHandler.CreateDddFileFromCardData(outputPath, rawData);

            _logger.LogInformation($"DDD file saved successfully: {outputPath}");
        }
    }
}
