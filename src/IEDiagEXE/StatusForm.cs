/*
 * A small fixed dialog shows the engine's latest status text during a command-line run. It
 * subscribes to StatusUpdate when constructed and unsubscribes once it is closed, so later engine
 * updates no longer reach it. Updates are marshalled onto the form's thread with BeginInvoke, and
 * they are dropped until the handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IEDiagDLL;

namespace IEDiagEXE
{
    /// <summary>
    /// The dialog that shows the engine's status while a command-line run goes on.
    /// </summary>
    class StatusForm : Form
    {
        private Label m_statusLabel;
        private IEDiagEngine m_engine;

        internal StatusForm(IEDiagEngine engine)
        {
            m_engine = engine;
            m_statusLabel = new Label();
            m_statusLabel.Dock = DockStyle.Fill;
            m_statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            m_statusLabel.Text = "Starting...";
            Controls.Add(m_statusLabel);
            Text = "IEDiag";
            ClientSize = new Size(480, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no control box the user cannot close the dialog; it is closed by the caller.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            m_engine.StatusUpdate += OnStatusUpdate;
        }

        private void OnStatusUpdate(object sender, IEDiagEngineStatusEventArgs e)
        {
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(delegate { m_statusLabel.Text = e.Status; }));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Removing the handler stops the engine from calling into a closed form whose handle
            // is gone.
            m_engine.StatusUpdate -= OnStatusUpdate;
            base.OnFormClosed(e);
        }
    }
}
