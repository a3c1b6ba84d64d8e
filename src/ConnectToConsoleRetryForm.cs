/*
 * Shows a modal prompt with an exclamation icon, a message, and Retry and Cancel buttons whose
 * DialogResult values close the dialog with that result. If InitializeComponent or the icon setup
 * throws, the constructor disposes the half-built form. Dispose releases the component container
 * before the base form.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace ConsoleInterface
{
	public class ConnectToConsoleRetryForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox mIcon;
		private System.Windows.Forms.Button mButtonCancel;
		private System.Windows.Forms.Button mButtonRetry;
		private System.Windows.Forms.Label mDisplayMessage;
		private System.ComponentModel.Container components = null;

		public ConnectToConsoleRetryForm()
		{
			bool bOK = false;
			try
			{
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();

				mIcon.Image = SystemIcons.Exclamation.ToBitmap();
				bOK = true;
			}
			finally
			{
				// bOK stays false only when an exception escaped the try, so the form is disposed
				// while that exception keeps propagating.
				if (!bOK)
				{
					base.Dispose(true);
				}
			}
		}

		public string Message
		{
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("Value");
				}
				mDisplayMessage.Text = value;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		private void DisposeComponents()
		{
			if ( components != null )
				components.Dispose();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mIcon = new System.Windows.Forms.PictureBox();
			this.mButtonCancel = new System.Windows.Forms.Button();
			this.mButtonRetry = new System.Windows.Forms.Button();
			this.mDisplayMessage = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.mIcon)).BeginInit();
			this.SuspendLayout();
			// 
			// mIcon
			// 
			this.mIcon.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.mIcon.Location = new System.Drawing.Point(12, 12);
			this.mIcon.Name = "mIcon";
			this.mIcon.Size = new System.Drawing.Size(32, 32);
			this.mIcon.TabIndex = 0;
			this.mIcon.TabStop = false;
			// 
			// mButtonCancel
			// 
			this.mButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButtonCancel.Location = new System.Drawing.Point(293, 73);
			this.mButtonCancel.Name = "mButtonCancel";
			this.mButtonCancel.Size = new System.Drawing.Size(75, 23);
			this.mButtonCancel.TabIndex = 1;
			this.mButtonCancel.Text = "&Cancel";
			this.mButtonCancel.UseVisualStyleBackColor = true;
			// 
			// mButtonRetry
			// 
			this.mButtonRetry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonRetry.DialogResult = System.Windows.Forms.DialogResult.Retry;
			this.mButtonRetry.Location = new System.Drawing.Point(212, 73);
			this.mButtonRetry.Name = "mButtonRetry";
			this.mButtonRetry.Size = new System.Drawing.Size(75, 23);
			this.mButtonRetry.TabIndex = 0;
			this.mButtonRetry.Text = "&Retry";
			this.mButtonRetry.UseVisualStyleBackColor = true;
			// 
			// mDisplayMessage
			// 
			this.mDisplayMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
						| System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mDisplayMessage.Location = new System.Drawing.Point(50, 12);
			this.mDisplayMessage.Name = "mDisplayMessage";
			this.mDisplayMessage.Size = new System.Drawing.Size(318, 58);
			this.mDisplayMessage.TabIndex = 2;
			this.mDisplayMessage.Text = "label1";
			// 
			// ConnectToConsoleRetryForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(380, 108);
			this.ControlBox = false;
			this.Controls.Add(this.mDisplayMessage);
			this.Controls.Add(this.mButtonRetry);
			this.Controls.Add(this.mButtonCancel);
			this.Controls.Add(this.mIcon);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConnectToConsoleRetryForm";
			this.ShowIcon = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ConnectToConsoleRetryForm";
			((System.ComponentModel.ISupportInitialize)(this.mIcon)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		[HandleProcessCorruptedStateExceptions()]
		protected override void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
				try
				{
					DisposeComponents();
				}
				finally
				{
					// The finally makes the base form dispose even if disposing the components
					// throws.
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
