/*
 * Converts questionnaire workflows to and from a compact text form: XML serialization, then zlib
 * deflate, then Base64. WorkFlowToString serializes and passes the XML to ZipString, and
 * WorkFlowFromString sends input through UnzipString before deserializing. Because UnzipString
 * returns plain XML unchanged, WorkFlowFromString reads both compressed and uncompressed input.
 */
using Cosmos.CalsaRo.Renderers.SmartCore;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Serialization;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class ZipHelper : IZipHelper
    {
        public string ZipString(string inStringToZip)
        {
            using (MemoryStream memoryStreamCompressed = new MemoryStream())
            {
                // Uses the highest compression level, trading speed for smaller Base64 output.
                using (DeflaterOutputStream deflaterOutputStream = new DeflaterOutputStream(memoryStreamCompressed, new Deflater(Deflater.BEST_COMPRESSION)))
                {
                    byte[] arrayToCompress = Encoding.UTF8.GetBytes(inStringToZip);

                    // The memory stream must stay open after the deflater is disposed, because its
                    // bytes are read afterwards.
                    deflaterOutputStream.IsStreamOwner = false; // False = don't close compressed stream when Disposing decompresser stream = ZLibException exception is thrown because inner stream is disposed, setting to false prevents this. Potential memory leak if you don't close the memorystream yourself
                    deflaterOutputStream.Write(arrayToCompress, 0, arrayToCompress.Length);
                    deflaterOutputStream.Flush();
                    // Finish writes the remaining compressed data and stream trailer, so it must
                    // come before ToArray or the output would be truncated.
                    deflaterOutputStream.Finish();
                    // The return runs inside both using blocks, so the bytes are copied out before
                    // either stream is disposed.
                    return Convert.ToBase64String(memoryStreamCompressed.ToArray());
                }
            }
        }

        public string UnzipString(string inString)
        {
            // Text that already begins with an XML declaration is treated as uncompressed and
            // skips Base64 decoding and inflating.
            if (inString.StartsWith("<?xml"))
            { // Probably already unzipped, we can't have been zipped, .NET always inserts the utf-16 declaration.
                return inString;
            }
            // Input that is neither XML-prefixed nor valid Base64 throws FormatException here.
            byte[] compressedBytes = Convert.FromBase64String(inString);

            using (MemoryStream memoryStreamDecompressed = new MemoryStream())
            {
                using (InflaterInputStream inflaterInputStream = new InflaterInputStream(new MemoryStream(compressedBytes)))
                {
                    int bytesRead = 1024;
                    byte[] buffer = new byte[1024];
                    // Reads in 1024-byte chunks until Read returns zero, appending only the bytes
                    // actually read in each pass.
                    while (true)
                    {
                        bytesRead = inflaterInputStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            memoryStreamDecompressed.Write(buffer, 0, bytesRead);
                        }
                        else
                        {
                            break;
                        }
                    }

                    byte[] decompressedArrayByte = memoryStreamDecompressed.ToArray();
                    return Encoding.UTF8.GetString(decompressedArrayByte, 0, decompressedArrayByte.Length);
                }
            }
        }

        public Questionare.QuestionareWorkFlow WorkFlowFromString(string inString)
        {
            string workFlowString = UnzipString(inString);
            XmlSerializer serializer = new XmlSerializer(typeof(Questionare.QuestionareWorkFlow));
            TextReader textReader = new StringReader(workFlowString);
            // DTDs are ignored and no resolver is set, so external entities in the XML are not
            // fetched.
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(textReader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });

            return (Questionare.QuestionareWorkFlow)serializer.Deserialize(xmlReader);
        }
 
        public string WorkFlowToString(Questionare.QuestionareWorkFlow inWorkFlow)
        {
            StringBuilder outputString = new StringBuilder();

            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(new StringWriter(outputString));
            // The serialization context spans the whole Serialize call so the workflow's
            // compatibility level is in scope while it is written.
            using (new Questionare.SerializationContext(writer, null, inWorkFlow.CompatibilityLevel))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Questionare.QuestionareWorkFlow));
                serializer.Serialize(writer, inWorkFlow);
            }
            return ZipString(outputString.ToString());
        }
    }
}
