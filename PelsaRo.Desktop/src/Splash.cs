/*
 * Shows a borderless splash form on its own background STA thread, which runs the form's message
 * loop, and lets any thread close it. Static fields guarded by SplashLock hold the one live form,
 * its thread and a pending close request. ShowSplashScreen starts the thread, which stores the
 * form and runs it. CloseForm either queues Close onto that thread with BeginInvoke or, when the
 * form is not yet stored or has no window handle, sets closeRequested so the Shown handler closes
 * it. FormClosed clears the fields so a later ShowSplashScreen can start a fresh splash.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace PelsaRo.Desktop
{
    public class Splash : Form
    {
        /// <summary>
        /// Guards splashForm, splashThread and closeRequested, which are read and written from both
        /// the caller's thread and the splash thread.
        /// </summary>
        private static readonly object SplashLock = new();

        private static Splash? splashForm;
        private static Thread? splashThread;
        /// <summary>
        /// Set by CloseForm when the form cannot be closed directly yet, and read under the lock by
        /// the Shown handler.
        /// </summary>
        private static bool closeRequested;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds one extended-style flag to the base parameters each time the window handle
                // is created.
                cp.ExStyle |= 0x80;
                return cp;
            }
        }
        private System.ComponentModel.IContainer components = null;

        public Splash()
        {
            InitializeComponent();
        }
        public static void ShowSplashScreen()
        {
            lock (SplashLock)
            {
                // A call while a live, undisposed splash exists does nothing, so only one form is
                // kept in the fields.
                if (splashForm is not null && !splashForm.IsDisposed)
                    return;
                // Reset so that a close request left from an earlier splash does not close the new
                // one on Shown.
                closeRequested = false;

                splashThread = new Thread(() =>
                {
                    var form = new Splash
                    {
                        Name = "Optimise BP",
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false
                    };

                    // Clearing both fields on close lets the next ShowSplashScreen start a new
                    // thread instead of returning early.
                    form.FormClosed += (_, __) =>
                    {
                        lock (SplashLock)
                        {
                            splashForm = null;
                            splashThread = null;
                        }
                    };

                    // A close asked for while the splash was still starting runs once it shows.
                    form.Shown += (_, __) =>
                    {
                        lock (SplashLock)
                        {
                            if (closeRequested)
                                form.Close();
                        }
                    };

                    // Until this assignment CloseForm sees a null form and can only record
                    // closeRequested.
                    lock (SplashLock)
                    {
                        splashForm = form;
                    }

                    // Blocks the splash thread in the form's message loop until the form closes.
                    Application.Run(form);
                });

                // A background thread does not keep the process alive, and the STA apartment must
                // be set before Start for WinForms to run on it.
                splashThread.IsBackground = true;
                splashThread.SetApartmentState(ApartmentState.STA);
                splashThread.Name = "PelsaRo Splash Screen";
                splashThread.Start();
            }
        }

        public static void CloseForm()
        {
            Splash? formToClose;
            lock (SplashLock)
            {
                formToClose = splashForm;
                // A splash not yet stored or without a handle closes when it is shown.
                closeRequested = splashThread is not null && (formToClose is null || !formToClose.IsHandleCreated);
            }

            if (formToClose is null)
                return;

            // A form disposed without the fields being cleared is dropped here, but only if it is
            // still the stored form, so a newer splash stays tracked.
            if (formToClose.IsDisposed)
            {
                lock (SplashLock)
                {
                    if (ReferenceEquals(splashForm, formToClose))
                    {
                        splashForm = null;
                        splashThread = null;
                    }
                }
                return;
            }

            // BeginInvoke needs a window handle; without one the close waits for the Shown event.
            if (!formToClose.IsHandleCreated)
                return;

            // BeginInvoke queues the close on the splash thread without waiting. The form may
            // already have closed by the time the delegate runs, so disposal is checked again
            // inside it.
            formToClose.BeginInvoke(new MethodInvoker(() =>
            {
                if (!formToClose.IsDisposed)
                {
                    formToClose.Close();
                }
            }));
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();

            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            pictureBox2 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).BeginInit();
            SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Properties.Resources.LogoV;
            pictureBox1.Location = new Point(11, 12);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(363, 237);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            pictureBox2.Image = Properties.Resources.Lightness_Rotate;
            pictureBox2.Location = new Point(85, 255);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(200, 100);
            pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox2.TabIndex = 1;
            pictureBox2.TabStop = false;
            // 
            // Splash
            // 
            AutoScaleDimensions = new SizeF(13F, 32F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(400, 450);
            ControlBox = false;
            Controls.Add(pictureBox2);
            Controls.Add(pictureBox1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Splash";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "OptimiseBP";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).EndInit();
            ResumeLayout(false);
        }

        #endregion

    }

}
