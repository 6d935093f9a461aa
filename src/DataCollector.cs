/*
 * Base class whose constructor marks each derived collector with the DataCollector tool type.
 */
namespace IEDiagDLL
{
    internal class DataCollector : IEDiagTool
    {
        public DataCollector()
        {
            m_toolType = IEDiagToolType.DataCollector;
        }
    }
}
