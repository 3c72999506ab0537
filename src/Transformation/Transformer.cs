/*
 * Converts content between formats for callers that supply either bytes or file paths, reporting
 * failure through a false return with status "F" and a status text. A converter is chosen by
 * lower-casing the format pair, and the only pairing handled is html or htm to pdf. When the
 * source format is html or htm, the byte overload writes the source to a temp file in the "Images"
 * working folder, converts file to file and reads the result back.
 */
using System;
using System.IO;
using System.Linq;

namespace Pegasus.Scheduler.Transformation
{
    public class Transformer
    {
        public Boolean Transform(String sourceFormat, String targetFormat, byte[] source, out byte[] target, out String status, out String statusText)
        {
            bool returnValue = false;
            // Callers get these defaults when no converter matches the pair; for example, pdf to
            // html returns false with "Unknown source to target conversion".
            target = null;
            status = "F";
            statusText = "Unknown source to target conversion";

            try
            {
                if (ConverterRequiresFiles(sourceFormat))
                { 
                    string locTarget = Utilities.GetWorkingPath("Images");
                    // Temp names depend only on the formats, so html to pdf uses
                    // HTMLTempSource.html and PDFTempTarget.pdf, and calls with the same pair
                    // share these paths.
                    string locSource = Path.Combine(locTarget, sourceFormat.ToUpper() + "TempSource." + sourceFormat);
                    string locTemp = Path.Combine(locTarget, targetFormat.ToUpper() + "TempTarget." + targetFormat);
                    // The source is written before the converter lookup, so an html source with an
                    // unmatched target is written, deleted below, and the defaults are returned.
                    File.WriteAllBytes(locSource, source);
                    ITransform converter = GetConverter(sourceFormat, targetFormat);
                    if (converter != null)
                    {
                        returnValue = converter.Transform(locSource, locTemp, out status, out statusText);
                        // The target file is read whatever the converter returned; if it does not
                        // exist, the exception is caught below and its message becomes statusText.
                        target = File.ReadAllBytes(locTemp);
                        File.Delete(locTemp);
                    }
                    File.Delete(locSource);
                }
                else
                {
                    ITransform converter = GetConverter(sourceFormat, targetFormat);
                    if (converter != null)
                    {
                        returnValue = converter.Transform(source, out target, out status, out statusText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception sets the status to "F" and uses the exception's message as the
                // status text.
                status = "F";
                statusText = ex.Message;
            }
            return returnValue;
        }

        /// <summary>
        /// In this overload the caller owns both paths, and no temp files are created or deleted.
        /// </summary>
        public Boolean Transform(String sourceFormat, String targetFormat, String sourceFile, String targetFile, out String status, out String statusText)
        {
            bool returnValue = false;
            status = "F";
            statusText = "Unknown source to target conversion";

            try
            {
                ITransform converter = GetConverter(sourceFormat, targetFormat);
                if (converter != null)
                {
                    returnValue = converter.Transform(sourceFile, targetFile, out status, out statusText);
                }
            }
            catch (Exception ex)
            {
                status = "F";
                statusText = ex.Message;
            }
            return returnValue;
        }

        /// <summary>
        /// Factory method that identifies a conversion interface, sets up an appropriate instance to run the conversion and returns it
        /// </summary>
        /// <param name="sourceFormat"></param>
        /// <param name="targetFormat"></param>
        /// <returns></returns>
        private ITransform GetConverter(String sourceFormat, String targetFormat)
        {
            ITransform converter = null;
            // The pair is case-insensitive, so "HTML" and "PDF" give "html-pdf", and a new
            // converter instance is created for each call.
            var conversion = (sourceFormat + "-" + targetFormat).ToLower();
            if (conversion == "html-pdf" || conversion == "htm-pdf" )
            {
                converter = new Transform_HTML_PDF();
            }
            return converter;
        }

        /// <summary>
        /// Function to advise whether the conversion operation requires that
        /// the source data is read from disc - and hence needs to be written
        /// if retrieved from the database.
        /// </summary>
        /// <param name="sourceFormat"></param>
        /// <returns></returns>
        private Boolean ConverterRequiresFiles(String sourceFormat) 
        {
            var returnValue = false;
            // The check is case-insensitive, so "HTM" and "html" both choose the temp-file route.
            string conversion = sourceFormat.ToLower();
            if (conversion == "html" || conversion == "htm")
            {
                returnValue = true;
            }
            return returnValue;
        }
    }
}
