/*
 * Captures audio from a chosen recording device and streams it as raw PCM over TCP to a server.
 * The constructor fills the device list, restores the saved device and host, and builds a 16-bit
 * stereo 44.1 kHz format with a four-second circular capture buffer. Connect starts a worker
 * thread that opens the device, connects, saves the settings once the connection succeeds, then
 * copies 44100-byte chunks from the buffer into the network stream. Disconnect or closing the form
 * closes the socket, which ends that loop through an IOException. Control changes made from the
 * worker go through Invoke.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;
using Microsoft.DirectX.DirectSound;

namespace SpeakerShare
{
    public class Client : Form
    {
        public Client()
        {
            InitializeComponent();

            // Populate combo box with devices
            devs = new CaptureDevicesCollection();
            foreach (DeviceInformation d in devs)
            {
                comboBox1.Items.Add(d.Description);
            }
            try
            {
                // If the saved index is outside the current device list, the exception is
                // swallowed and nothing is selected, so button1_Click will not start a connection.
                comboBox1.SelectedIndex = Properties.Settings.Default.Device;
            }
            catch (ArgumentOutOfRangeException) { }
            textBox1.Text = Properties.Settings.Default.Host;
            format = new WaveFormat();
            format.BitsPerSample = 16;
            format.Channels = 2;
            // Four bytes per frame: 2 channels × 2 bytes. This gives 44100 × 4 = 176400 bytes per
            // second.
            format.BlockAlign = 4;
            format.FormatTag = WaveFormatTag.Pcm;
            format.SamplesPerSecond = 44100;
            format.AverageBytesPerSecond = format.SamplesPerSecond * format.BlockAlign;

            desc = new CaptureBufferDescription();
            desc.Format = format;
            // The buffer holds 4 × 176400 = 705600 bytes, which is exactly 16 chunks of 44100
            // bytes.
            desc.BufferBytes = format.AverageBytesPerSecond * 4;
        }
        private Capture cap;
        private CaptureBuffer capBuffer;
        private CaptureBufferDescription desc;
        private WaveFormat format;
        private CaptureDevicesCollection devs;
        private Socket sock;

        private void ClientThreadFunc()
        {
            // Controls belong to the UI thread, so they are read there. Invoke blocks until the
            // delegate has run, so host and cap are set before the code continues.
            string host = null;
            this.Invoke(new MethodInvoker(delegate()
            {
                host = textBox1.Text;
                button1.Enabled = false;
                textBox1.Enabled = false;
                comboBox1.Enabled = false;
                button1.Text = "Connecting...";
                cap = new Capture(devs[comboBox1.SelectedIndex].DriverGuid);
            }));
            try
            {
                capBuffer = new CaptureBuffer(desc, cap);
            }
            catch (ApplicationException)
            {
                // Failing to create the buffer ends the whole process instead of returning to the
                // form.
                MessageBox.Show("No capture device found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                System.Environment.Exit(-1);
            }

            TcpClient client = new TcpClient();
            try
            {
                // The device and host are saved only after the connection succeeds.
                client.Connect(host, Properties.Settings.Default.Port);
                this.Invoke(new MethodInvoker(delegate()
                {
                    Properties.Settings.Default.Device = comboBox1.SelectedIndex;
                    Properties.Settings.Default.Host = textBox1.Text;
                    Properties.Settings.Default.Save();
                }));
            }
            catch (SocketException e)
            {
                // Releases the device and buffer and restores the controls so the user can try
                // again.
                client.Close();
                capBuffer.Dispose();
                cap.Dispose();
                MessageBox.Show(e.Message, "SpeakerShare Client - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ResetGUI();
                return;
            }
            // Kept so that button2_Click and Client_FormClosing can close the socket from the UI
            // thread. The blocking write in the loop below then fails.
            sock = client.Client;
            Stream strm = client.GetStream();

            this.Invoke(new MethodInvoker(delegate()
            {
                button1.Text = "Connected";
                button2.Visible = true;
            }));

            // Read from the capture buffer
            capBuffer.Start(true);
            int lastReadPos = 0;
            int capturePos, readPos;
            while (true)
            {
                // Waits until the device has captured the 44100 bytes from lastReadPos on.
                do
                {
                    Thread.Sleep(10);
                    capBuffer.GetCurrentPosition(out capturePos, out readPos);
                }
                while ((readPos - lastReadPos + desc.BufferBytes) % desc.BufferBytes < 44100);
                try
                {
                    capBuffer.Read(lastReadPos, strm, 44100, LockFlag.None);
                }
                catch (IOException)
                {
                    // A write to the stream fails this way once the socket has been closed, which
                    // stops streaming.
                    break;
                }
                lastReadPos += 44100;
                // Wraps to 0 after the 16th chunk, because the buffer size is a whole number of
                // chunks.
                lastReadPos %= desc.BufferBytes;
            }
            client.Close();
            capBuffer.Dispose();
            cap.Dispose();
            ResetGUI();
        }

        private void ResetGUI()
        {
            try
            {
                // Invoke throws if the form's handle no longer exists, for example after the form
                // has closed. The exception is caught so the worker thread ends quietly.
                this.Invoke(new MethodInvoker(delegate()
                {
                    button1.Enabled = true;
                    textBox1.Enabled = true;
                    comboBox1.Enabled = true;
                    button1.Text = "Connect";
                    button2.Visible = false;
                }));
            }
            catch (InvalidOperationException) { }
        }

        private void Client_FormClosing(object sender, FormClosingEventArgs e)
        {
            // sock stays null until a connection has succeeded.
            if (sock != null)
            {
                sock.Close();
            }
        }

        /// <summary>
        /// Each click with a device chosen disables the button and starts a new worker thread.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // With no device selected there is nothing to capture from.
            if (comboBox1.SelectedIndex < 0)
            {
                return;
            }
            button1.Enabled = false;
            new Thread(ClientThreadFunc).Start();
        }

        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                button1.PerformClick();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // button2 is shown only after a connection succeeds, so sock is set whenever this
            // handler runs.
            sock.Close();
        }

        private IContainer components = null;
        private TextBox textBox1;
        private Button button1;
        private ComboBox comboBox1;
        private Label label1;
        private Label label2;
        private Button button2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Client));
            button1 = new Button();
            comboBox1 = new ComboBox();
            label1 = new Label();
            label2 = new Label();
            button2 = new Button();
            textBox1 = new TextBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            button1.Location = new Point(102, 65);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "Connect";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            // 
            // comboBox1
            // 
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox1.FormattingEnabled = true;
            comboBox1.Location = new Point(102, 12);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new Size(210, 21);
            comboBox1.TabIndex = 2;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Size = new Size(84, 13);
            label1.TabIndex = 3;
            label1.Text = "Capture Device:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(55, 42);
            label2.Name = "label2";
            label2.Size = new Size(41, 13);
            label2.TabIndex = 4;
            label2.Text = "Server:";
            // 
            // button2
            // 
            button2.Location = new Point(183, 65);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.TabIndex = 5;
            button2.Text = "Disconnect";
            button2.UseVisualStyleBackColor = true;
            button2.Visible = false;
            button2.Click += new EventHandler(button2_Click);
            // 
            // textBox1
            // 
            textBox1.Location = new Point(102, 39);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(100, 20);
            textBox1.TabIndex = 0;
            textBox1.KeyDown += new KeyEventHandler(textBox1_KeyDown);
            // 
            // Client
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(326, 97);
            this.Controls.Add(button2);
            this.Controls.Add(label2);
            this.Controls.Add(label1);
            this.Controls.Add(comboBox1);
            this.Controls.Add(button1);
            this.Controls.Add(textBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "Client";
            this.Text = "SpeakerShare Client";
            this.FormClosing += new FormClosingEventHandler(Client_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
