/*
 * Loads a JSON dump into a map from file identifiers to hex payloads, then runs each card parser
 * on its payload and prints the formatted result. BuildRawDataFromFile must run before any lookup,
 * because Main indexes _rawData directly and a missing key throws KeyNotFoundException.
 */
using System.Text.Json;
using CardDrivingLicenceInformationParsingUtilities;
using CardIdentificationParsingUtilities;
using DriverActivityUtilities;
using VehiclesUsedParsingUtilities;
using ApplicationIdentificationParsingUtilties;
using PlacesParsingUtilities;


namespace CardInformationParsingUtiltiesTEST
{
    class Program
    {
        /// <summary>
        /// Static and filled once; Add throws if two JSON properties map to the same key.
        /// </summary>
        static Dictionary<string, string> _rawData = new Dictionary<string, string>();

        static void BuildRawDataFromFile(String filePath)
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                String? readLine = reader.ReadLine();
                
                string all;
                // When the first line starts with "responseData=", that whole line is dropped and
                // only the rest is parsed. Otherwise the first line is joined back onto the front
                // of the remainder, without its line break.
                if (readLine != null && readLine.StartsWith("responseData="))
                {
                    all = reader.ReadToEnd().Trim();
                }
                else
                {
                    all = readLine + reader.ReadToEnd();
                }
                
                using (JsonDocument doc = JsonDocument.Parse(all))
                {
                    JsonElement raw = doc.RootElement.GetProperty("Raw_Data");
                    
                    foreach (JsonProperty property in raw.EnumerateObject())
                    {
                        // Drops the first three characters of the property name, so a name such as
                        // "xyz0520" becomes the key "0x0520"; a name shorter than three characters
                        // throws.
                        string key = "0x" + property.Name.Substring(3);
                        // GetString throws if the property value is neither a JSON string nor
                        // null.
                        string value = property.Value.GetString();
                        _rawData.Add(key, value);
                    }
                }
            }
        }
        
        static void Main(string[] args)
        {
            BuildRawDataFromFile("../../../../SmartCardWebAPI/dumps/responseData1.txt");
            
            Console.WriteLine(DriverApplicationIdentificationParser.FormatToString(DriverApplicationIdentificationParser.Parse(_rawData["0x0501"])));
            // true selects the driver card number layout. The same 0x0520 payload also feeds the
            // holder parser on the next line, which skips its first 65 bytes.
            Console.WriteLine(CardIdentificationParser.FormatToString(CardIdentificationParser.Parse(_rawData["0x0520"], true)));
            Console.WriteLine(DriverCardHolderIdentificationParser.FormatToString(DriverCardHolderIdentificationParser.Parse(_rawData["0x0520"])));
            Console.WriteLine(CardDrivingLicenceInformationParser.FormatToString(CardDrivingLicenceInformationParser.Parse(_rawData["0x0521"])));
            Console.WriteLine(DriverActivityParser.FormatToString(DriverActivityParser.Parse(_rawData["0x0504"])));
            Console.WriteLine(VehiclesUsedParser.FormatToString(VehiclesUsedParser.Parse(_rawData["0x0505"])));
            Console.WriteLine(PlacesParser.FormatToString(PlacesParser.Parse(_rawData["0x0506"])));
            
         
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();
        }
    }
}
