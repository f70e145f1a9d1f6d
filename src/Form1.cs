/*
 * A Windows Forms front end that flashes firmware over a serial link: it opens the chosen port at
 * 115200 baud, hands it to a DspBootloader, then lets the user pick a target device, check it,
 * parse a hex file and upload it. Button clicks only start bootloader operations. Results come
 * back through the bootloader's events, whose handlers fill the labels, hex list, log box and
 * status strip. The port's StatusChanged event is the one place that records whether the port is
 * open, assigns or aborts the bootloader, and enables or disables the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using Net.Core.Communication.Serial.Sync;
using PH.Bootloader.RS485;
using PH.Bootloader.RS485.DSP;
using PH.Bootloader.RS485.DSP.IntelHex;
using PH.Bootloader.RS485.DSP.Procedure;

namespace DSPBootloader
{
    public class Form1 : Form
    {
        /// <summary>
        /// Device passed to check, parse and upload; replaced whenever the device combo selection
        /// changes.
        /// </summary>
        private DeviceInformation targetDevice;
        private ISyncCommunicationPlus syncComm;
        /// <summary>
        /// Written only by SyncComm_StatusChanged; the open/close toggle and the completion handler
        /// read it so controls are not re-enabled after the port has closed.
        /// </summary>
        private bool isOpenComm = false;
        private DspBootloader bootloader;
        /// <summary>
        /// Counts upload progress events to cycle the trailing dots on the status text; reset to 0
        /// when an upload completes.
        /// </summary>
        private int progressHintIndex = 0;

        private System.Windows.Forms.ToolStripProgressBar Upgrade_Progress_Bar;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel3;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel5;
        private System.Windows.Forms.Label StopAddressLabel;
        private System.Windows.Forms.GroupBox Flash_File_group;
        private System.Windows.Forms.Label StartAddressLabel;
        private System.Windows.Forms.Label SoftwareVerLabel;
        private System.Windows.Forms.Label MetaBlockVerLabel;
        private System.Windows.Forms.CheckBox CanAgentChecker;
        private System.Windows.Forms.Label Stop_Address_label;
        private System.Windows.Forms.Label Start_Address_label;
        private System.Windows.Forms.Label Software_Version_label;
        private System.Windows.Forms.Label Meta_Block_Version_label;
        private System.Windows.Forms.Button UpgradeBTN;
        private System.Windows.Forms.Button LoadFileBTN;
        private System.Windows.Forms.TextBox LoadFilePath;
        private System.Windows.Forms.ListBox HexFileRawData;
        private System.Windows.Forms.Button OpenCommBTN;
        private System.Windows.Forms.GroupBox Select_COM_Port_group;
        private System.Windows.Forms.ComboBox CommPortOption;
        private System.Windows.Forms.Button CheckDeviceBTN;
        private System.Windows.Forms.ComboBox DeviceOption;
        private System.Windows.Forms.GroupBox Device_List_group;
        private System.Windows.Forms.TextBox ProcessInfo;
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Lets bootloader and port events raised off the UI thread write to controls without
            // Invoke.
            Form1.CheckForIllegalCrossThreadCalls = false;
            this.Text += string.Format(" V{0}", Assembly.GetEntryAssembly().GetName().Version);
            //Create default device
            this.targetDevice = DeviceInformation.C1P1;
            //Create Serial port handler
            this.syncComm = new PH.Bootloader.RS485.Communication.SerialPortHandler(300);
            this.syncComm.TxSilenceEnable = false;
            // Subscribed before any port can be opened, so the first Opened status is not missed.
            this.syncComm.StatusChanged += this.SyncComm_StatusChanged;
            this.bootloader = new DspBootloader();
            this.bootloader.Name = "DSP Bootloader";
            this.bootloader.MetaBlockParsed += this.Bootloader_MetaBlockParsed;
            this.bootloader.HexRecordParsed += this.Bootloader_HexRecordParsed;
            this.bootloader.MessageShown += this.Bootloader_MessageShown;
            this.bootloader.ProcedureProgressChanged += this.Bootloader_ProcedureProgressChanged;
            this.bootloader.ProcedureCompleted += this.Bootloader_ProcedureCompleted;
            //Add items of "Available serial ports" to combobox
            this.CommPortOption.Items.AddRange(SerialPort.GetPortNames());
            // Setting SelectedIndex to 0 on an empty list would throw, so the port combo keeps no
            // selection when no ports exist.
            if (this.CommPortOption.Items.Count > 0)
            {
                this.CommPortOption.SelectedIndex = 0;
            }
            //Add items of "Device list" to combobox
            this.DeviceOption.Items.AddRange(DeviceInformation.GetNameList(DeviceType.DSP_PSU));
            // There is no count check here, so at least one DSP_PSU name is required.
            this.DeviceOption.SelectedIndex = 0;
            //Bind events for controls
            this.OpenCommBTN.Click += this.OpenCommBTN_Click;
            this.DeviceOption.SelectedIndexChanged += this.DeviceOption_SelectedIndexChanged;
            this.CheckDeviceBTN.Click += this.CheckDeviceBTN_Click;
            this.LoadFileBTN.Click += this.LoadFileBTN_Click;
            this.UpgradeBTN.Click += this.UpgradeBTN_Click;
        }

        // Control UI according to specific comm state
        private void ControlUI(bool isCommReady, bool includeButtonName)
        {
            // Passing false keeps the Open/Close text unchanged, as after an upload while the port
            // stays open.
            if (includeButtonName)
            {
                this.OpenCommBTN.Text = isCommReady ? "Close" : "Open";
            }

            this.DeviceOption.Enabled = isCommReady;
            this.CheckDeviceBTN.Enabled = isCommReady;
            this.LoadFileBTN.Enabled = isCommReady;
            this.UpgradeBTN.Enabled = isCommReady;
            this.CanAgentChecker.Enabled = isCommReady;
        }


        private void OpenCommBTN_Click(object sender, EventArgs e)
        {
            // Only the port is opened or closed here; isOpenComm and the controls change once
            // StatusChanged reports the new state.
            if (!this.isOpenComm)
            {
                this.syncComm.Open(this.CommPortOption.SelectedItem as string, 115200);
            }
            else
            {
                this.syncComm.Close();
            }
        }

        private void DeviceOption_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Converts the displayed name back into the DeviceInformation used by later
            // operations.
            this.targetDevice = DeviceInformation.ParseByName(this.DeviceOption.SelectedItem as string);
        }

        private void CheckDeviceBTN_Click(object sender, EventArgs e)
        {
            // The button is locked and the log cleared only when the check starts;
            // ProcedureCompleted unlocks it for CheckDevice.
            if (this.bootloader.CheckDevice(this.targetDevice))
            {
                this.CheckDeviceBTN.Enabled = false;
                this.ProcessInfo.Clear();
            }
        }

        private void LoadFileBTN_Click(object sender, EventArgs e)
        {
            // The list is cleared before the dialog opens, so cancelling leaves it empty; on OK it
            // is refilled by HexRecordParsed.
            this.HexFileRawData.Items.Clear();
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "hex files (*.hex*)|*.hex*|All files (*.*)|*.*";
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                this.LoadFilePath.Text = ofd.FileName;
                // Parsed data arrives through the MetaBlockParsed and HexRecordParsed events, not
                // a return value.
                this.bootloader.ParseHexToMemory(this.targetDevice, ofd.FileName);
            }

            ofd.Dispose();
        }

        private void UpgradeBTN_Click(object sender, EventArgs e)
        {
            // The checkbox is read again on every upload click.
            this.bootloader.IsCanAgent = this.CanAgentChecker.Checked;
            // The controls stay locked until ProcedureCompleted reports Upload.
            if (this.bootloader.Upload(this.targetDevice))
            {
                this.DeviceOption.Enabled = false;
                this.CheckDeviceBTN.Enabled = false;
                this.LoadFileBTN.Enabled = false;
                this.UpgradeBTN.Enabled = false;
                this.CanAgentChecker.Enabled = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region private void InitializeComponent()
        /// <summary>
        /// Builds the layout and wires Form1_Load last, so all set-up in the Load handler runs once
        /// the controls exist.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.Upgrade_Progress_Bar = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripStatusLabel3 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel5 = new System.Windows.Forms.ToolStripStatusLabel();
            this.StopAddressLabel = new System.Windows.Forms.Label();
            this.Flash_File_group = new System.Windows.Forms.GroupBox();
            this.StartAddressLabel = new System.Windows.Forms.Label();
            this.SoftwareVerLabel = new System.Windows.Forms.Label();
            this.MetaBlockVerLabel = new System.Windows.Forms.Label();
            this.CanAgentChecker = new System.Windows.Forms.CheckBox();
            this.Stop_Address_label = new System.Windows.Forms.Label();
            this.Start_Address_label = new System.Windows.Forms.Label();
            this.Software_Version_label = new System.Windows.Forms.Label();
            this.Meta_Block_Version_label = new System.Windows.Forms.Label();
            this.UpgradeBTN = new System.Windows.Forms.Button();
            this.LoadFileBTN = new System.Windows.Forms.Button();
            this.LoadFilePath = new System.Windows.Forms.TextBox();
            this.HexFileRawData = new System.Windows.Forms.ListBox();
            this.OpenCommBTN = new System.Windows.Forms.Button();
            this.Select_COM_Port_group = new System.Windows.Forms.GroupBox();
            this.CommPortOption = new System.Windows.Forms.ComboBox();
            this.CheckDeviceBTN = new System.Windows.Forms.Button();
            this.DeviceOption = new System.Windows.Forms.ComboBox();
            this.Device_List_group = new System.Windows.Forms.GroupBox();
            this.ProcessInfo = new System.Windows.Forms.TextBox();
            this.statusStrip1.SuspendLayout();
            this.Flash_File_group.SuspendLayout();
            this.Select_COM_Port_group.SuspendLayout();
            this.Device_List_group.SuspendLayout();
            this.SuspendLayout();
            // 
            // Upgrade_Progress_Bar
            // 
            this.Upgrade_Progress_Bar.Name = "Upgrade_Progress_Bar";
            this.Upgrade_Progress_Bar.Size = new System.Drawing.Size(100, 16);
            // 
            // toolStripStatusLabel3
            // 
            this.toolStripStatusLabel3.Name = "toolStripStatusLabel3";
            this.toolStripStatusLabel3.Size = new System.Drawing.Size(109, 17);
            this.toolStripStatusLabel3.Text = "                                  ";
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(456, 17);
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.Text = "                                                                                     ";
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2,
            this.toolStripStatusLabel3,
            this.toolStripStatusLabel5,
            this.Upgrade_Progress_Bar});
            this.statusStrip1.Location = new System.Drawing.Point(0, 367);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(713, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 15;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel5
            // 
            this.toolStripStatusLabel5.Name = "toolStripStatusLabel5";
            this.toolStripStatusLabel5.Size = new System.Drawing.Size(0, 17);
            // 
            // StopAddressLabel
            // 
            this.StopAddressLabel.AutoSize = true;
            this.StopAddressLabel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StopAddressLabel.Location = new System.Drawing.Point(115, 105);
            this.StopAddressLabel.Name = "StopAddressLabel";
            this.StopAddressLabel.Size = new System.Drawing.Size(0, 15);
            this.StopAddressLabel.TabIndex = 19;
            // 
            // Flash_File_group
            // 
            this.Flash_File_group.Controls.Add(this.StopAddressLabel);
            this.Flash_File_group.Controls.Add(this.StartAddressLabel);
            this.Flash_File_group.Controls.Add(this.SoftwareVerLabel);
            this.Flash_File_group.Controls.Add(this.MetaBlockVerLabel);
            this.Flash_File_group.Controls.Add(this.CanAgentChecker);
            this.Flash_File_group.Controls.Add(this.Stop_Address_label);
            this.Flash_File_group.Controls.Add(this.Start_Address_label);
            this.Flash_File_group.Controls.Add(this.Software_Version_label);
            this.Flash_File_group.Controls.Add(this.Meta_Block_Version_label);
            this.Flash_File_group.Controls.Add(this.UpgradeBTN);
            this.Flash_File_group.Controls.Add(this.LoadFileBTN);
            this.Flash_File_group.Controls.Add(this.LoadFilePath);
            this.Flash_File_group.Controls.Add(this.HexFileRawData);
            this.Flash_File_group.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Flash_File_group.Location = new System.Drawing.Point(359, 6);
            this.Flash_File_group.Name = "Flash_File_group";
            this.Flash_File_group.Size = new System.Drawing.Size(343, 348);
            this.Flash_File_group.TabIndex = 14;
            this.Flash_File_group.TabStop = false;
            this.Flash_File_group.Text = "Load File";
            // 
            // StartAddressLabel
            // 
            this.StartAddressLabel.AutoSize = true;
            this.StartAddressLabel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StartAddressLabel.Location = new System.Drawing.Point(115, 87);
            this.StartAddressLabel.Name = "StartAddressLabel";
            this.StartAddressLabel.Size = new System.Drawing.Size(0, 15);
            this.StartAddressLabel.TabIndex = 18;
            // 
            // SoftwareVerLabel
            // 
            this.SoftwareVerLabel.AutoSize = true;
            this.SoftwareVerLabel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SoftwareVerLabel.Location = new System.Drawing.Point(117, 69);
            this.SoftwareVerLabel.Name = "SoftwareVerLabel";
            this.SoftwareVerLabel.Size = new System.Drawing.Size(0, 15);
            this.SoftwareVerLabel.TabIndex = 17;
            // 
            // MetaBlockVerLabel
            // 
            this.MetaBlockVerLabel.AutoSize = true;
            this.MetaBlockVerLabel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MetaBlockVerLabel.Location = new System.Drawing.Point(117, 51);
            this.MetaBlockVerLabel.Name = "MetaBlockVerLabel";
            this.MetaBlockVerLabel.Size = new System.Drawing.Size(0, 15);
            this.MetaBlockVerLabel.TabIndex = 16;
            // 
            // CanAgentChecker
            // 
            this.CanAgentChecker.AutoSize = true;
            this.CanAgentChecker.Enabled = false;
            this.CanAgentChecker.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CanAgentChecker.Location = new System.Drawing.Point(228, 66);
            this.CanAgentChecker.Name = "CanAgentChecker";
            this.CanAgentChecker.Size = new System.Drawing.Size(114, 19);
            this.CanAgentChecker.TabIndex = 15;
            this.CanAgentChecker.Text = "Asgin CAN Agent";
            this.CanAgentChecker.UseVisualStyleBackColor = true;
            // 
            // Stop_Address_label
            // 
            this.Stop_Address_label.AutoSize = true;
            this.Stop_Address_label.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Stop_Address_label.Location = new System.Drawing.Point(6, 105);
            this.Stop_Address_label.Name = "Stop_Address_label";
            this.Stop_Address_label.Size = new System.Drawing.Size(84, 15);
            this.Stop_Address_label.TabIndex = 14;
            this.Stop_Address_label.Text = "Stop Address :";
            // 
            // Start_Address_label
            // 
            this.Start_Address_label.AutoSize = true;
            this.Start_Address_label.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Start_Address_label.Location = new System.Drawing.Point(6, 87);
            this.Start_Address_label.Name = "Start_Address_label";
            this.Start_Address_label.Size = new System.Drawing.Size(86, 15);
            this.Start_Address_label.TabIndex = 13;
            this.Start_Address_label.Text = "Start Address :";
            // 
            // Software_Version_label
            // 
            this.Software_Version_label.AutoSize = true;
            this.Software_Version_label.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Software_Version_label.Location = new System.Drawing.Point(6, 69);
            this.Software_Version_label.Name = "Software_Version_label";
            this.Software_Version_label.Size = new System.Drawing.Size(105, 15);
            this.Software_Version_label.TabIndex = 11;
            this.Software_Version_label.Text = "Software Version :";
            // 
            // Meta_Block_Version_label
            // 
            this.Meta_Block_Version_label.AutoSize = true;
            this.Meta_Block_Version_label.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Meta_Block_Version_label.Location = new System.Drawing.Point(6, 51);
            this.Meta_Block_Version_label.Name = "Meta_Block_Version_label";
            this.Meta_Block_Version_label.Size = new System.Drawing.Size(115, 15);
            this.Meta_Block_Version_label.TabIndex = 7;
            this.Meta_Block_Version_label.Text = "MetaBlock Version :";
            // 
            // UpgradeBTN
            // 
            this.UpgradeBTN.Enabled = false;
            this.UpgradeBTN.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UpgradeBTN.Location = new System.Drawing.Point(245, 91);
            this.UpgradeBTN.Name = "UpgradeBTN";
            this.UpgradeBTN.Size = new System.Drawing.Size(92, 27);
            this.UpgradeBTN.TabIndex = 4;
            this.UpgradeBTN.Text = "Upgrade";
            this.UpgradeBTN.UseVisualStyleBackColor = true;
            // 
            // LoadFileBTN
            // 
            this.LoadFileBTN.Enabled = false;
            this.LoadFileBTN.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LoadFileBTN.Location = new System.Drawing.Point(275, 20);
            this.LoadFileBTN.Name = "LoadFileBTN";
            this.LoadFileBTN.Size = new System.Drawing.Size(64, 27);
            this.LoadFileBTN.TabIndex = 1;
            this.LoadFileBTN.Text = "Browse";
            this.LoadFileBTN.UseVisualStyleBackColor = true;
            // 
            // LoadFilePath
            // 
            this.LoadFilePath.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LoadFilePath.Location = new System.Drawing.Point(6, 22);
            this.LoadFilePath.Name = "LoadFilePath";
            this.LoadFilePath.ReadOnly = true;
            this.LoadFilePath.Size = new System.Drawing.Size(263, 23);
            this.LoadFilePath.TabIndex = 3;
            // 
            // HexFileRawData
            // 
            this.HexFileRawData.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HexFileRawData.FormattingEnabled = true;
            this.HexFileRawData.HorizontalScrollbar = true;
            this.HexFileRawData.ItemHeight = 15;
            this.HexFileRawData.Location = new System.Drawing.Point(6, 127);
            this.HexFileRawData.Name = "HexFileRawData";
            this.HexFileRawData.Size = new System.Drawing.Size(333, 214);
            this.HexFileRawData.TabIndex = 2;
            // 
            // OpenCommBTN
            // 
            this.OpenCommBTN.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OpenCommBTN.Location = new System.Drawing.Point(155, 19);
            this.OpenCommBTN.Name = "OpenCommBTN";
            this.OpenCommBTN.Size = new System.Drawing.Size(178, 29);
            this.OpenCommBTN.TabIndex = 1;
            this.OpenCommBTN.Text = "Open";
            this.OpenCommBTN.UseVisualStyleBackColor = true;
            // 
            // Select_COM_Port_group
            // 
            this.Select_COM_Port_group.Controls.Add(this.OpenCommBTN);
            this.Select_COM_Port_group.Controls.Add(this.CommPortOption);
            this.Select_COM_Port_group.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Select_COM_Port_group.Location = new System.Drawing.Point(12, 6);
            this.Select_COM_Port_group.Name = "Select_COM_Port_group";
            this.Select_COM_Port_group.Size = new System.Drawing.Size(339, 55);
            this.Select_COM_Port_group.TabIndex = 12;
            this.Select_COM_Port_group.TabStop = false;
            this.Select_COM_Port_group.Text = "COM Port";
            // 
            // CommPortOption
            // 
            this.CommPortOption.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CommPortOption.FormattingEnabled = true;
            this.CommPortOption.Location = new System.Drawing.Point(8, 21);
            this.CommPortOption.Name = "CommPortOption";
            this.CommPortOption.Size = new System.Drawing.Size(141, 27);
            this.CommPortOption.TabIndex = 0;
            // 
            // CheckDeviceBTN
            // 
            this.CheckDeviceBTN.Enabled = false;
            this.CheckDeviceBTN.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CheckDeviceBTN.Location = new System.Drawing.Point(155, 26);
            this.CheckDeviceBTN.Name = "CheckDeviceBTN";
            this.CheckDeviceBTN.Size = new System.Drawing.Size(178, 27);
            this.CheckDeviceBTN.TabIndex = 8;
            this.CheckDeviceBTN.Text = "Check Device";
            this.CheckDeviceBTN.UseVisualStyleBackColor = true;
            // 
            // DeviceOption
            // 
            this.DeviceOption.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DeviceOption.Enabled = false;
            this.DeviceOption.FormattingEnabled = true;
            this.DeviceOption.Location = new System.Drawing.Point(7, 26);
            this.DeviceOption.Name = "DeviceOption";
            this.DeviceOption.Size = new System.Drawing.Size(141, 27);
            this.DeviceOption.TabIndex = 2;
            // 
            // Device_List_group
            // 
            this.Device_List_group.Controls.Add(this.ProcessInfo);
            this.Device_List_group.Controls.Add(this.DeviceOption);
            this.Device_List_group.Controls.Add(this.CheckDeviceBTN);
            this.Device_List_group.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Device_List_group.Location = new System.Drawing.Point(12, 71);
            this.Device_List_group.Name = "Device_List_group";
            this.Device_List_group.Size = new System.Drawing.Size(339, 283);
            this.Device_List_group.TabIndex = 13;
            this.Device_List_group.TabStop = false;
            this.Device_List_group.Text = "Target Device";
            // 
            // ProcessInfo
            // 
            this.ProcessInfo.BackColor = System.Drawing.SystemColors.ControlText;
            this.ProcessInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ProcessInfo.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ProcessInfo.ForeColor = System.Drawing.Color.Lime;
            this.ProcessInfo.Location = new System.Drawing.Point(8, 59);
            this.ProcessInfo.Multiline = true;
            this.ProcessInfo.Name = "ProcessInfo";
            this.ProcessInfo.ReadOnly = true;
            this.ProcessInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ProcessInfo.Size = new System.Drawing.Size(322, 217);
            this.ProcessInfo.TabIndex = 9;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(713, 389);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.Flash_File_group);
            this.Controls.Add(this.Select_COM_Port_group);
            this.Controls.Add(this.Device_List_group);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "EV TI DSP Bootloader";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.Flash_File_group.ResumeLayout(false);
            this.Flash_File_group.PerformLayout();
            this.Select_COM_Port_group.ResumeLayout(false);
            this.Device_List_group.ResumeLayout(false);
            this.Device_List_group.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private void SyncComm_StatusChanged(SyncCommStatus status)
        {
            // Any status other than Opened counts as closed: the bootloader is aborted and every
            // operation control is disabled.
            this.isOpenComm = status == SyncCommStatus.Opened;
            if (this.isOpenComm)
            {
                this.bootloader.AssignComPort(this.syncComm);
            }
            else
            {
                this.bootloader.Abort();
            }

            this.ControlUI(this.isOpenComm, true);
        }

        private void Bootloader_MetaBlockParsed(object sender, MetaBlockContent metaBlockContent)
        {
            this.MetaBlockVerLabel.Text = metaBlockContent.MetaBlockVersion;
            this.SoftwareVerLabel.Text = metaBlockContent.SoftwareVersion;
            this.StartAddressLabel.Text = metaBlockContent.StartAddressText;
            this.StopAddressLabel.Text = metaBlockContent.StopAddressText;
        }

        private void Bootloader_HexRecordParsed(object sender, IntelHexRecord[] hexRecords)
        {
            // The list is rebuilt on each event, one line per record, so only the latest parse is
            // shown.
            this.HexFileRawData.Items.Clear();
            foreach (IntelHexRecord ihr in hexRecords)
            {
                this.HexFileRawData.Items.Add(ihr.ToString());
            }
        }

        private void Bootloader_MessageShown(object sender, string message)
        {
            // Messages are appended as given, so the bootloader supplies its own line breaks.
            this.ProcessInfo.AppendText(message);
        }

        private void Bootloader_ProcedureProgressChanged(object sender, ProcedureType procType, int progressPercentage)
        {
            if (procType == ProcedureType.Upload)
            {
                // The text runs through a five-event cycle: index 0 sets "Now loading", then
                // indexes 1 to 4 each add a dot up to "Now loading....", and after index 4 it
                // wraps back to 0.
                this.toolStripStatusLabel1.Text = this.progressHintIndex == 0 ? "Now loading" : this.toolStripStatusLabel1.Text + ".";
                this.progressHintIndex = this.progressHintIndex >= 4 ? 0 : this.progressHintIndex + 1;
                this.toolStripStatusLabel5.Text = string.Format("{0}%", progressPercentage);
                // The value must stay within the bar's default 0–100 range, or the assignment
                // throws.
                this.Upgrade_Progress_Bar.Value = progressPercentage;
            }
        }

        private void Bootloader_ProcedureCompleted(object sender, ProcedureType procType, BootloadResult result)
        {
            if (procType == ProcedureType.CheckDevice)
            {
                // Re-enables the button only if the port did not close during the check.
                if (this.isOpenComm)
                {
                    this.CheckDeviceBTN.Enabled = true;
                }
            }
            else if (procType == ProcedureType.Upload)
            {
                if (this.isOpenComm)
                {
                    this.ControlUI(true, false);
                }

                // Any result other than Uploaded is reported as failed; the modal box holds this
                // handler until it is dismissed.
                MessageBox.Show(string.Format("Update firmware {0}\n", result == BootloadResult.Uploaded ? "successfully" : "failed"),
                     "Completed", MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.progressHintIndex = 0;
                this.toolStripStatusLabel1.Text = string.Empty;
                this.toolStripStatusLabel5.Text = string.Empty;
                this.Upgrade_Progress_Bar.Value = 0;

                // This re-runs the device check after each upload. It takes effect only if the
                // port was still open, because ControlUI re-enabled the button and PerformClick
                // does nothing on a disabled button.
                this.CheckDeviceBTN.PerformClick();
            }
        }
    }
}
