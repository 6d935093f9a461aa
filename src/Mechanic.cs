namespace IEDiagDLL
{
    /// <summary>
    /// This is the general mechanic class that all Mechanic tools implement
    /// </summary>
    class Mechanic : IEDiagTool
    {

        #region Public Functions

        /// <summary>
        /// Tags every Mechanic tool with its type; subclasses set their own identity.
        /// </summary>
        public Mechanic()
        {
            m_toolType = IEDiagToolType.Mechanic;
        }
        #endregion
        
    }
}
