/*
 * Compresses a file for saving the diagnostic log, either in process through a GZipStream or by
 * running the makecab tool. Each method reports success as a bool and turns the failures it
 * catches into false. The multi-file CAB path first writes a makecab directive file into the temp
 * folder with CreateMakeCABDirectiveFile and then runs makecab on it. The single-file path passes
 * the input and output names straight to makecab under %windir%\system32.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace IEDiagDLL
{
    class CompressionUtil
    {
        /// <summary>
        /// Checks only that makecab.exe exists under %windir%\system32, the same path the
        /// single-file CompressToCab runs.
        /// </summary>
        public static bool IsMakeCabAvailable()
        {
            String strOutFile = Environment.ExpandEnvironmentVariables("%windir%\\system32\\makecab.exe");

            if (File.Exists(strOutFile) == false)
                return false;

            return true;
        }


        /// <summary>
        /// Reads the whole input into memory, then writes it through a GZipStream into a newly
        /// created or overwritten output file. Returns false if the input is missing, if fewer
        /// bytes than the file length were read, or if an IO error occurred.
        /// </summary>
        public static bool CompressToZip(String strInFilename, String strOutFilename)
        {
            if (File.Exists(strInFilename) == false )
            {
                return false;
            }

            FileStream fsIn = null;
            FileStream fsOut = null;
            try
            {

                fsIn = new FileStream(strInFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (fsIn == null)
                {
                    return false;
                }

                byte[] bIn = new byte[fsIn.Length];


                int bytesRead = fsIn.Read(bIn, 0, bIn.Length);
                if (bytesRead != bIn.Length)
                {
                    fsIn.Close();
                    return false;
                }
                fsIn.Close();
                fsIn = null;

                fsOut = new FileStream(strOutFilename, FileMode.Create, FileAccess.Write);
                if (fsOut == null)
                {
                    return false;
                }

                GZipStream gOut = new GZipStream(fsOut, CompressionMode.Compress, false);

                if (gOut == null)
                {
                    fsOut.Close();
                    fsOut = null;
                    return false;
                }


                gOut.Write(bIn, 0, bIn.Length);

                // The compressed data is complete only once the GZipStream is closed, and that
                // must happen while the file stream under it is still open.
                gOut.Close();
                gOut = null;

                fsOut.Close();
                fsOut = null;

            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                // The streams still open are closed; closing may fail again, as on a full disk.
                try
                {
                    if (fsIn != null) fsIn.Close();
                    if (fsOut != null) fsOut.Close();
                }
                catch (IOException)
                {
                }
                return false;
            }


            return true;
        }

        /// <summary>
        /// Success here means only that LaunchProcess returned a process; any exception thrown
        /// while launching gives false.
        /// </summary>
        public static bool CompressToCab(String strInFilename, String strOutFilename)
        {
            String strmakecab = Environment.ExpandEnvironmentVariables("%windir%\\system32\\makecab.exe");
           
            try
            {
                Process p = GeneralUtils.LaunchProcess(strmakecab, "\"" + strInFilename + "\" \"" + strOutFilename + "\"", 30000); // wait for up to 30 seconds
                if (p == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

	    /// <summary>
	    /// Input files that no longer exist are filtered out through FileUtils.GetExistingFiles
	    /// before the directive file is written. makecab is then started by its bare name, unlike
	    /// in the single-file overload.
	    /// </summary>
	    public static bool CompressToCab(IEnumerable<FileInfo> inputFiles, String outputFilename)
        {
            String strmakecab = "makecab.exe";

            try
            {
                FileInfo directiveFile = CreateMakeCABDirectiveFile(FileUtils.GetExistingFiles(inputFiles), outputFilename);
                Process p = GeneralUtils.LaunchProcess(strmakecab, "/F \"" + directiveFile + "\"", 30000); // wait for up to 30 seconds
                if (p == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the directive template: {0} is the cabinet's file name, {1} and {2} are the report
        /// and inf files in %temp%, {3} is the output directory, and {4} is the quoted input paths,
        /// one per line. Example: the output C:\out\log.cab gives CabinetNameTemplate "log.cab" and
        /// DiskDirectory1 "C:\out". The file is written as UTF-8 to a fixed name in %temp%,
        /// replacing any earlier one, and is returned for use with makecab /F.
        /// </summary>
        public static FileInfo CreateMakeCABDirectiveFile(IEnumerable<FileInfo> inputFiles, String outputFilename)
        {
            const String directive =
                ".OPTION EXPLICIT     ; Generate errors\r\n" +
                ".Set CabinetNameTemplate=\"{0}\"\r\n" +
                ".Set CompressionType=MSZIP ; All files are compressed in cabinet files\r\n" +
                ".Set UniqueFiles=\"OFF\"\r\n" +
                ".Set Cabinet=on\r\n" +
                ".Set MaxDiskSize=51200000\r\n" +
                ".Set RptFileName=\"{1}\"\r\n" +
                ".Set InfFileName=\"{2}\"\r\n" +
                ".Set DiskDirectory1=\"{3}\"\r\n" +
                "{4}";

            FileInfo outputFile = new FileInfo(outputFilename);

            String inputFilenames = "";
            foreach(FileInfo inputFile in inputFiles)
            {
                inputFilenames += "\"" + inputFile + "\"\r\n";
            }

            string directiveFileContents = string.Format(CultureInfo.InvariantCulture,
                                   directive,
                                   outputFile.Name,
                                   Environment.ExpandEnvironmentVariables("%temp%\\iediag_makecab.rpt"),
                                   Environment.ExpandEnvironmentVariables("%temp%\\iediag_makecab.inf"),
                                   outputFile.DirectoryName,
                                   inputFilenames);

            FileInfo directiveFile = new FileInfo(Environment.ExpandEnvironmentVariables("%temp%\\iediag_makecab_directives.txt"));
            using (FileStream s = directiveFile.Create())
            {
                byte[] bInfo = UTF8Encoding.UTF8.GetBytes(directiveFileContents);
                s.Write(bInfo, 0, bInfo.Length);
                s.Close();
            }

            return directiveFile;
        }
    }
}
