/*
 * A servicepack progress form with no control box. Start sets the title and target text, resets
 * the bar and shows the form. Update labels the stage, replaces the message and moves the bar.
 * Finish resets the bar and hides the form. The constructor hides the form so it appears only once
 * Start is called.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SecureShell
{
	public class ProgressWindow : Form
	{
		/// <summary>
		/// Stage codes as callers pass them to Update as plain ints; Finished is 100, not 4.
		/// </summary>
		private enum Stages
		{
			None = 0,
			Updating = 1,
			RollingBack = 2,
			Finalizing = 3,
			Finished = 100
		}

		private IContainer components;
		private ProgressBar progressBar;
		private Label stageMessage;
		private TextBox messageBox;
		private Label controlMessage;

		public ProgressWindow()
		{
			InitializeComponent();
			Hide();
		}

		public void Start(string servicepackName, string controlName, string title = "Servicepack progress")
		{
			Text = title;
			controlMessage.Text = "Applying \"" + servicepackName + "\" to " + controlName;
			progressBar.Value   = 0;
			Show();
		}

		public void Update(string message, int stage, int percent)
		{
			string stageMessage = string.Format("Stage #{0}", stage);
			// An unlisted stage keeps the bare label, so stage 7 shows "Stage #7".
			switch(stage)
			{
			case (int)Stages.Updating:
				stageMessage += " (updating...)";
				break;
			case (int)Stages.RollingBack:
				stageMessage += " (update failed, rolling back...)";
				break;
			case (int)Stages.Finalizing:
				stageMessage += " (update succeeded, finalizing...)";
				break;
			case (int)Stages.Finished:
				stageMessage += " (finished)";
				break;
			default:
				break;
			}
			this.stageMessage.Text = stageMessage;
			this.messageBox.Text   = message;
			// percent must lie within the bar's default 0 to 100 range, or ProgressBar throws.
			progressBar.Value      = percent;

		}

		public void Finish()
		{
			progressBar.Value = 0;
			Hide();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.progressBar    = new ProgressBar();
			this.stageMessage   = new Label();
			this.messageBox     = new TextBox();
			this.controlMessage = new Label();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Dock     = DockStyle.Bottom;
			this.progressBar.Location = new Point(0, 112);
			this.progressBar.Name     = "progressBar";
			this.progressBar.Size     = new Size(380, 23);
			this.progressBar.Step     = 5;
			this.progressBar.Style    = ProgressBarStyle.Continuous;
			this.progressBar.TabIndex = 0;
			// 
			// stageMessage
			// 
			this.stageMessage.AutoSize = true;
			this.stageMessage.Location = new Point(12, 37);
			this.stageMessage.Name     = "stageMessage";
			this.stageMessage.Size     = new Size(90, 13);
			this.stageMessage.TabIndex = 1;
			this.stageMessage.Text     = "<stage message>";
			// 
			// messageBox
			// 
			this.messageBox.BackColor   = SystemColors.ButtonFace;
			this.messageBox.BorderStyle = BorderStyle.None;
			this.messageBox.Enabled     = false;
			this.messageBox.Location    = new Point(15, 56);
			this.messageBox.Multiline   = true;
			this.messageBox.Name        = "messageBox";
			this.messageBox.Size        = new Size(353, 54);
			this.messageBox.TabIndex    = 2;
			this.messageBox.Text        = "<message text>";
			// 
			// controlMessage
			// 
			this.controlMessage.AutoSize = true;
			this.controlMessage.Location = new Point(12, 9);
			this.controlMessage.Name     = "controlMessage";
			this.controlMessage.Size     = new Size(96, 13);
			this.controlMessage.TabIndex = 3;
			this.controlMessage.Text     = "<control message>";
			// 
			// ProgressWindow
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode       = AutoScaleMode.Font;
			this.BackColor           = SystemColors.ButtonFace;
			this.ClientSize          = new Size(380, 135);
			this.ControlBox          = false;
			this.Controls.Add(this.controlMessage);
			this.Controls.Add(this.messageBox);
			this.Controls.Add(this.stageMessage);
			this.Controls.Add(this.progressBar);
			this.Name = "ProgressWindow";
			this.Text = "ProgressWindow";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
