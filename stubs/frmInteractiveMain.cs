// Stand-in for the maker's interactive log window (xEngine.Framework.UI): shows every logged line.
using System;
using System.Drawing;
using System.Windows.Forms;
using xEngine.Framework;

namespace xEngine.Framework.UI
{
    public class frmInteractiveMain : Form
    {
        private readonly TextBox m_logText = new TextBox();

        public frmInteractiveMain(xParamDictionary params_, Icon icon_)
        {
            Icon = icon_;
            Text = params_.ParamString("db-path", String.Empty);
            Size = new Size(800, 500);
            m_logText.Multiline = true;
            m_logText.ReadOnly = true;
            m_logText.ScrollBars = ScrollBars.Both;
            m_logText.WordWrap = false;
            m_logText.Dock = DockStyle.Fill;
            Controls.Add(m_logText);
            CreateHandle(); // on the thread that runs the window, so that other threads marshal onto it
        }

        /// <summary>Appends a logged line, on the UI thread.</summary>
        public void OnMessageLogged(LL level_, String message_)
        {
            if (InvokeRequired)
                BeginInvoke(new Action(() => m_logText.AppendText(message_ + Environment.NewLine)));
            else
                m_logText.AppendText(message_ + Environment.NewLine);
        }
    }
}
