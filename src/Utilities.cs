/*
 * Helpers that read an integer registry value with a fallback and turn a numeric error code into
 * readable text. A set of internet error codes gets fixed names, and any other code gets the
 * system message.
 */
using System;

namespace IEDiagDLL
{
    class Utilities
    {
        /// <summary>
        /// Takes a DWORD value directly, and a string value only when it parses as an
        /// invariant-culture integer. A missing value, any other type such as a QWORD, or an
        /// unparsable string all give iDefault. For example, "1" gives 1 and "on" gives iDefault.
        /// </summary>
        public static int GetRegistryInt(Microsoft.Win32.RegistryKey oReg, string sName, int iDefault)
        {
            Int32 returnVal = iDefault;
            object regVal = oReg.GetValue(sName);

            if (regVal is Int32)
            {
                returnVal = (Int32)regVal;
            }
            else if (regVal is string)
            {
                try
                {
                    returnVal = Int32.Parse((String)regVal, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    return iDefault;
                }
            }

            return returnVal;
        }

        public static string GetWin32ErrorMessage(int iError)
        {
            // The switch is on the code as uint, so negative ints such as HRESULTs match the
            // 0x8... labels by their bit pattern.
            switch ((uint)iError)
            {
                case 0x2efd:
                    return "ERROR_INTERNET_CANNOT_CONNECT (0x2efd)";
                case 0x2ee2:
                    return "ERROR_INTERNET_TIMEOUT (0x2ee2)";
                case 0x2ee5:
                    return "ERROR_INTERNET_INVALID_URL (0x2ee5)";
                case 0x2ee6:
                    return "ERROR_INTERNET_UNRECOGNIZED_SCHEME (0x2ee6)";
                case 0x2ee7:
                    return "ERROR_INTERNET_NAME_NOT_RESOLVED (0x2ee7)";
                case 0x2f06:
                    return "ERROR_INTERNET_SEC_CERT_CN_INVALID (0x2f06)";
                case 0x2f05:
                    return "ERROR_INTERNET_SEC_CERT_DATE_INVALID  (0x2f05)";
                case 0x2f0d:
                    return "ERROR_INTERNET_INVALID_CA (0x2f0d)";
                case 0x2f7d:
                    return "ERROR_INTERNET_SECURITY_CHANNEL_ERROR (0x2f7d)";
                case 0x800C0004:
                    return "INET_E_CANNOT_CONNECT (0x800C0004)";
                case 0x800C0009:
                    return "INET_E_AUTHENTICATION_REQUIRED (0x800C0009)";
                case 0x800C0019:
                    return "INET_E_INVALID_CERTIFICATE (0x800C0019)";
                case 0x800c0006:
                    return "INET_E_OBJECT_NOT_FOUND (0x800c0006)";
                case 0x800c0008:
                    return "INET_E_DOWNLOAD_FAILURE (0x800c0008)";
                case 0x800c000b:
                    return "INET_E_CONNECTION_TIMEOUT (0x800c000b)";
                case 0x800c000d:
                    return "INET_E_UNKNOWN_PROTOCOL (0x800c000d)";
                // Codes without a label fall back to the system message text for the code.
                default:
                    return new System.ComponentModel.Win32Exception(iError).Message;
            }
        }
    }
}
