namespace IEDiagDLL
{
    /// <summary>
    /// This class is a Trouble Shooter tool
    /// </summary>
    class TroubleShooter : IEDiagTool
    {
        #region Public Functions

        public TroubleShooter()
        {
            // Tags every TroubleShooter tool with its type.
            m_toolType = IEDiagToolType.TroubleShooter;
        }
        #endregion
    }
}
