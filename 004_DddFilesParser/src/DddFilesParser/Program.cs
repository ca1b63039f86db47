/*
 * Reads a fixed relative path with ReadRawData, discards the dictionary and waits for Enter; a
 * missing file throws unhandled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace DddFilesParser
{
    internal class Program
    {
        static void Main(string[] args)
        {
            string filePath = "DRIVER-NDE11-Example_Driver_20250123095225.DDD";

            var handler = new DddFileHandler();
            handler.ReadRawData(filePath);

            Console.ReadLine();
        }
    }
}
