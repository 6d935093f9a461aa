/*
 * Classifies log types: only XMLCAB is packaged with the gathered files, while XMLCAB, XMLRaw and
 * XMLZip all produce XML.
 */
namespace IEDiagDLL
{
    internal class IEDiagTypes
    {
        public static bool IsPackagedLog(IEDiagLogType type)
        {
            return (type == IEDiagLogType.XMLCAB);
        }

        public static bool IsXMLLogType(IEDiagLogType type)
        {
            return (type == IEDiagLogType.XMLCAB ||
                    type == IEDiagLogType.XMLRaw ||
                    type == IEDiagLogType.XMLZip);
        }
    }
}
