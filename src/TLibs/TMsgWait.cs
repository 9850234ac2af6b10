/*
 * A small always-on-top window that shows a progress message while the program is busy. It stays
 * hidden until the first SetMessage call shows it. Every call repaints the label at once, so the
 * text changes even while the calling thread keeps working without pumping messages.
 */
using System.Windows.Forms;

namespace TLibs
{
    public class TMsgWait : Form
    {
        System.ComponentModel.IContainer components;
        Label labelMessage;
        bool firstShow = true;
        public TMsgWait()
        {
            Initialize();
        }

        public void SetMessage(string message)
        {
            // The window is shown only on the first call; later calls just replace the text.
            if (firstShow)
            {
                firstShow = false;
                base.Show();
                Refresh();
            }
            labelMessage.Text = message;
            // Repaints now rather than waiting for the message loop, which may not run during a
            // long operation.
            labelMessage.Refresh();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }


        void Initialize()
        {
            labelMessage = new Label();
            SuspendLayout();
            labelMessage.Font = new System.Drawing.Font("맑은 고딕", 17.25F, System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            labelMessage.Location = new System.Drawing.Point(5, 46);
            labelMessage.Name = "labelMessage";
            labelMessage.Size = new System.Drawing.Size(620, 29);
            labelMessage.TabIndex = 1;
            labelMessage.Text = "잠시만 기다려 주세요";
            labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(630, 122);
            // With no control box the user cannot close the window; the caller must Close or
            // Dispose it.
            ControlBox = false;
            Controls.Add(labelMessage);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TMsgWait";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ResumeLayout(false);

        }

    }
}
