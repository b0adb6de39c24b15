/*
 * Builds a single Windows Forms window for identifying a local flash file, choosing an RP1210
 * adapter and protocol, reading an ECM and starting experimental programming, with an activation
 * strip at the top. The constructor lays out an eleven-row table and wires each button to its
 * handler. It then calls RefreshActivation, Scan, RenderRecognition and RefreshButtons so the
 * first paint matches the current state. Fields such as busy, writing, connecting, image and
 * recognition are shared between handlers: the closing guard reads the first three, and editing
 * the ZIP password or changing the adapter clears cached identification through InvalidateTarget.
 * ApplyActivation checks a typed code offline first and hands it to the Mirovia token path only
 * when the offline check fails for a reason other than expiry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using MelviRo.Lic;

namespace MelviRo.Maxxforce.Renrimex
{
    internal sealed partial class VehicleTestForm : Form
    {
        /// <summary>
        /// Folder passed to Activation.LuuMa when an accepted activation code is stored.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// When true, the Shown handler skips the background Mirovia check.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// Builds the adapter API from a path; a null constructor argument falls back to
        /// NativeRp1210.
        /// </summary>
        private readonly Func<string, IRp1210Api> apiFactory;
        /// <summary>
        /// Non-null while a ZIP is selected; the password box clears cached identification only in
        /// that case.
        /// </summary>
        private string selectedZipPath;
        /// <summary>
        /// Read by the closing guard to choose which message to show while busy.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// While true, the PA/STR/CAL handlers return at once, so programmatic syncing does not
        /// clear the ready checkbox.
        /// </summary>
        private bool syncingAreas;
        private int plannedTotal;
        private bool activated;

        private FlashImage image;
        private RecognitionResult recognition;
        private VehicleTarget target;
        private string sessionFolder;
        /// <summary>
        /// While true, FormClosing cancels every close attempt.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Takes priority over connecting when the closing guard picks its message.
        /// </summary>
        private bool writing;
        private CancellationTokenSource cancellation;
        private long lastProgress;
        /// <summary>
        /// Holds the task started by the Connect, Read ECM or programming button, replaced on each
        /// click.
        /// </summary>
        private Task operation;
        /// <summary>
        /// Same guard as syncingAreas, but for the recovery checkbox handler.
        /// </summary>
        private bool syncingRecovery;
        internal static Func<FlashConfirmation, bool> ConfirmOverride;
        /// <summary>
        /// Label of the recovery checkbox, assigned in the constructor.
        /// </summary>
        internal const string RecoveryText =
            "Interrupted programming recovery (ECM returns no software ID): retry using the TP serial. Select only after verifying the exact ECM.";
        internal const string ReadyPrefix =
            "Power is stable and the engine is OFF. I authorize experimental programming of ";
        private bool manualIdentification;

        internal Func<bool> HostPermission;
        internal Action<bool> HostBusyChanged;
        internal Func<float> HostScale;
        /// <summary>
        /// Starts as an empty delegate, so it can be invoked without a null check; hostRepaint
        /// below follows the same rule.
        /// </summary>
        internal Action HostRescale = delegate { };
        private Color[] hostPal = new Color[] {
            Color.FromArgb(14, 18, 23),
            Color.FromArgb(24, 31, 39),
            Color.FromArgb(19, 25, 32),
            Color.FromArgb(30, 39, 49),
            Color.FromArgb(42, 53, 64),
            Color.FromArgb(233, 238, 243),
            Color.FromArgb(147, 165, 182),
            Color.FromArgb(53, 192, 160),
            Color.FromArgb(229, 185, 60),
            Color.FromArgb(30, 110, 92)
        };
        private Action hostRepaint = delegate { };
        internal string MxStatus = "";

        private readonly ComboBox adapter = new ComboBox();
        private readonly ComboBox protocol = new ComboBox();
        private readonly ComboBox ecmType = TaoEcmType();
        private readonly Label file = new Label();
        private readonly Label identity = new Label();
        private readonly Label state = new Label();
        private readonly Label logPath = new Label();
        private readonly TextBox detail = new TextBox();
        private readonly TextBox zipPassword = new TextBox();
        private readonly Button pick = new Button();
        private readonly Button modules = new Button();
        private readonly Button scan = new Button();
        private readonly Button connect = new Button();
        private readonly Button read = new Button();
        private readonly Button flash = new Button();
        private readonly Button export = new Button();
        private readonly Button simulate = new Button();
        private readonly Button cancelRead = new Button();
        private readonly Button openZip = new Button();
        private readonly Label readiness = new Label();
        private readonly CheckBox ready = new CheckBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly CheckBox areaPa = new CheckBox();
        private readonly CheckBox areaStr = new CheckBox();
        private readonly CheckBox areaCal = new CheckBox();
        /// <summary>
        /// Unlike the area boxes, this checkbox is internal and carries a Name; it starts disabled
        /// like them.
        /// </summary>
        internal readonly CheckBox parse = new CheckBox { Text = "Parse", Name = "Parse" };
        private readonly FlowLayoutPanel areas = new FlowLayoutPanel();
        private readonly Label areasLabel = new Label();
        private readonly GroupBox recognitionPanel = new GroupBox();
        private readonly Label recognizedCode = new Label();
        private readonly Label recognizedEcm = new Label();
        private readonly Label recognizedModule = new Label();
        private readonly Label recognizedKind = new Label();
        private readonly Label recognizedParameters = new Label();
        private readonly TextBox activationBox = new TextBox();
        private readonly Button activationApply = new Button();
        private readonly Label activationState = new Label();
        private readonly CheckBox recovery = new CheckBox();

        internal ClassicParts MxParts;
  internal int MxTone;
  internal const string EcmTypeCue = "Select ECM type (ECM label)";
  internal const string NoRouteTag = "  —  not in Classic yet";
  private bool ecmTypeHooked;
  private bool syncingProtocols;
  private byte[] tprogBytes;
  private string tprogPath;
  private string tprogError;
  private MelviRo.Standalone.Preflight.ZipImageData tprogZip;
  private MaxxFileInspection mxFileInspection;
  private byte[] mxCheckedPayload;
  private string mxCheckedSource;
  private string mxContainerHash;
  private string mxOffered;
  /// <summary>
  /// Volatile, so a read on another thread sees the latest write without a lock.
  /// </summary>
  private volatile bool parseNow;
  /// <summary>
  /// Starts true, unlike parseNow.
  /// </summary>
  private volatile bool infoNow = true;
  private EcmInfo ecmInfo;
  private bool programRead = false;

  internal VehicleTestForm(string root, bool preview = false, Func<string, IRp1210Api> apiFactory = null)
  {
      this.root = root;
      this.preview = preview;
      // Any caller that passes no factory gets NativeRp1210 built from the adapter path.
      this.apiFactory = apiFactory ?? (path => new NativeRp1210(path));
      Text = "MelviRo Maxxforce — " + Version + " / EDC7 test";
      MinimumSize = new Size(960, 780); Size = new Size(1120, 910);
      StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
      BackColor = Color.FromArgb(239, 243, 246); ForeColor = Color.FromArgb(22, 43, 61);
            // Dpi mode scales controls with the monitor DPI rather than the font size.
            AutoScaleMode = AutoScaleMode.Dpi;
      // The nine absolute heights map to rows 0–8: header, activation strip, file row,
      // identification panel, connection row, ECM identity, area row, recovery and actions. Row 9
      // is the 100% row for the state, progress and log surface, and row 10 is the 32-pixel log
      // path line, which makes eleven rows.
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 11 };
      foreach (int h in new[] { 64, 48, 62, 180, 70, 84, 38, 30, 48 })
          layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
      Controls.Add(layout);
      var header = new Panel { Dock = DockStyle.Fill };
      var titleLabel = new Label { Text = "MAXXFORCE  /  VEHICLE TEST",
                          Font = new Font("Bahnschrift", 25F, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) };
      header.Controls.Add(titleLabel);
      header.Controls.Add(new Label { Text = Tagline,
                          AutoSize = true, Location = new Point(2, 43), ForeColor = Color.FromArgb(159, 80, 21) });
      layout.Controls.Add(header, 0, 0);

      var activationStrip = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Color.White,
                          Padding = new Padding(9, 4, 9, 4) };
      // The state label takes the remaining width, beside a 252-pixel code box and a 118-pixel
      // Activate button.
      activationStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      activationStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252));
      activationStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
      activationState.Dock = DockStyle.Fill; activationState.TextAlign = ContentAlignment.MiddleLeft;
      activationState.AutoEllipsis = true; activationState.Margin = new Padding(3, 0, 3, 0);
      activationStrip.Controls.Add(activationState, 0, 0);
      activationBox.Dock = DockStyle.Fill;
      activationBox.Font = new Font("Consolas", 10F);
      // Upper casing also changes what Text returns, so ApplyActivation and Activation.Kiem always
      // receive uppercase letters.
      activationBox.CharacterCasing = CharacterCasing.Upper;
      activationStrip.Controls.Add(activationBox, 1, 0);
      Button(activationApply, "Activate", delegate { ApplyActivation(); });
      activationStrip.Controls.Add(activationApply, 2, 0);
      layout.Controls.Add(activationStrip, 0, 1);

      var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, BackColor = Color.White, Padding = new Padding(9) };
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 222)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
      // Added without a cell, these fill columns in order: pick in 0, file in 1, modules in 2.
      // zipTools is placed explicitly in column 3.
      Button(pick, "1. Select / identify file…", delegate { Pick(); }); top.Controls.Add(pick);
      file.Text = "Select BIN / NAV / ZIP to display file identification below."; file.Dock = DockStyle.Fill; file.AutoEllipsis = true; top.Controls.Add(file);
      Button(modules, "Module V4.11…", delegate { ShowModules(); }); top.Controls.Add(modules);
      var zipTools = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(3, 0, 0, 0) };
      zipTools.RowStyles.Add(new RowStyle(SizeType.Absolute, 18)); zipTools.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      zipTools.Controls.Add(new Label { Text = "ZIP password (if required)", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8F) }, 0, 0);
      zipPassword.Dock = DockStyle.Fill;
      zipPassword.UseSystemPasswordChar = true;
      // A new password can make the earlier ZIP result invalid, so the image, payload,
      // recognition, TProg source, target and area boxes are all dropped and the file line reads
      // "ZIP not checked". RefreshButtons runs even when no ZIP is selected.
      zipPassword.TextChanged += delegate { if (selectedZipPath != null) {
        mxFileInspection = null; mxCheckedPayload = null; image = null; recognition = null; ForgetTprogSource(); RenderRecognition(); InvalidateTarget(); SyncAreaBoxes(); file.Text = Path.GetFileName(selectedZipPath) + "\nZIP not checked";
        state.Text = "Enter the ZIP password, then click Open ZIP or press Enter."; }
        RefreshButtons(); };
      zipPassword.KeyDown += delegate(object sender, System.Windows.Forms.KeyEventArgs e) {
          // Enter opens the ZIP only when the button itself is enabled. SuppressKeyPress keeps the
          // key from also reaching the text box.
          if (e.KeyCode == Keys.Return && openZip.Enabled) { e.SuppressKeyPress = true; OpenSelectedZip(); }
      };
      Button(openZip, "Open ZIP", delegate { OpenSelectedZip(); });
      // The table was created with two rows; a third 28-pixel row is added for the Open ZIP
      // button, with the password box in row 1 under its caption.
      zipTools.RowCount = 3;
      zipTools.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
      zipTools.Controls.Add(openZip, 0, 2); zipTools.Controls.Add(zipPassword, 0, 1);
      top.Controls.Add(zipTools, 3, 0);
      layout.Controls.Add(top, 0, 2);

      recognitionPanel.Text = "FILE IDENTIFICATION — no ECM connection required";
      recognitionPanel.Dock = DockStyle.Fill;
      recognitionPanel.BackColor = Color.White;
      recognitionPanel.ForeColor = Color.FromArgb(23, 107, 145);
      recognitionPanel.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
      recognitionPanel.Padding = new Padding(12, 8, 12, 8);
      var recognitionContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
      recognitionContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 133));
      recognitionContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      string[] recognitionLabels = { "Calibration code", "ECM / engine", "Module V4.11",
                                     "File type / size", "Parameters" };
      var recognitionValues = new Label[] { recognizedCode, recognizedEcm, recognizedModule,
                                            recognizedKind, recognizedParameters };
      // Only four absolute heights are given for five rows, so the fifth (Parameters) takes the
      // remaining height.
      foreach (int h in new[] { 25, 28, 36, 28 })
          recognitionContent.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
      recognitionContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      for (int i = 0; i < recognitionValues.Length; i++) {
          recognitionContent.Controls.Add(new Label { Text = recognitionLabels[i], Dock = DockStyle.Fill,
                                                      Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(81, 98, 110) }, 0, i);
          recognitionValues[i].Dock = DockStyle.Fill;
          // Index 0, the calibration code, is set in 11pt bold; the other values use 9pt regular.
          recognitionValues[i].Font = new Font("Segoe UI", i == 0 ? 11F : 9F,
                                               i == 0 ? FontStyle.Bold : FontStyle.Regular);
          recognitionValues[i].ForeColor = ForeColor;
          recognitionContent.Controls.Add(recognitionValues[i], 1, i);
      }
      recognitionPanel.Controls.Add(recognitionContent);
      layout.Controls.Add(recognitionPanel, 0, 3);

      var connectionRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2,
                     Padding = new Padding(0, 4, 0, 2) };
      connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
      connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
      connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
      // Row 0 holds the adapter, protocol, Connect and Rescan controls; row 1 is the readiness
      // line spanning all four columns.
      connectionRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
      connectionRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      adapter.DropDownStyle = ComboBoxStyle.DropDownList; adapter.Dock = DockStyle.Fill;
      adapter.DropDownWidth = 870; connectionRow.Controls.Add(adapter, 0, 0);
      protocol.DropDownStyle = ComboBoxStyle.DropDownList; protocol.Dock = DockStyle.Fill;
      protocol.Items.AddRange(new object[] { "J1939:Baud=250", "J1939:Baud=500", "J1939" });
      // Index 0 selects "J1939:Baud=250" as the default protocol.
      protocol.SelectedIndex = 0; connectionRow.Controls.Add(protocol, 1, 0);
      Button(connect, "Connect", delegate { operation = Connect(); });
            connect.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            connectionRow.Controls.Add(connect, 2, 0);
            // This handler runs only when Enabled changes, so the initial colors are set
            // explicitly right after it.
            connect.EnabledChanged += delegate {
                connect.BackColor = connect.Enabled ? Color.FromArgb(23, 107, 145) : Color.FromArgb(219, 226, 232);
                connect.ForeColor = connect.Enabled ? Color.White : Color.FromArgb(99, 113, 122);
            };
            connect.BackColor = Color.FromArgb(23, 107, 145);
            connect.ForeColor = Color.White;
            Button(scan, "Rescan drivers", delegate { Scan(); });
      connectionRow.Controls.Add(scan, 3, 0);
      readiness.Dock = DockStyle.Fill; readiness.Font = new Font("Segoe UI", 9F);
      readiness.AutoEllipsis = true; readiness.TextAlign = ContentAlignment.MiddleLeft;
      connectionRow.Controls.Add(readiness, 0, 1);
      connectionRow.SetColumnSpan(readiness, 4);
      layout.Controls.Add(connectionRow, 0, 4);

      var identityBox = new GroupBox { Text = "VERIFY VEHICLE ECM", Dock = DockStyle.Fill, BackColor = Color.White,
                           Padding = new Padding(10, 0, 10, 0), Font = new Font("Segoe UI", 9F) };
      identity.Text = "2. Read the ECM to compare its code, NAME and RPM. Not connected.";
      identity.Dock = DockStyle.Fill; identity.BackColor = Color.White; identity.Padding = new Padding(0);
      identityBox.Controls.Add(identity); layout.Controls.Add(identityBox, 0, 5);

      var areaRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                                           Margin = Padding.Empty };
      areaRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 318));
      areaRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      areaRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      areas.Dock = DockStyle.Fill; areas.WrapContents = false; areas.Padding = new Padding(0);
      areas.Margin = new Padding(0, 2, 0, 0);
      areasLabel.Text = "Program areas (TProg 4.11):";
      areasLabel.AutoSize = true; areasLabel.Font = new Font("Segoe UI", 9F);
      areasLabel.Margin = new Padding(0, 6, 4, 0);
      areas.Controls.Add(areasLabel);
      foreach (var cb in new[] { areaPa, areaStr, areaCal }) {
          // Each box's caption is picked by its position in a parallel array: areaPa → PA, areaStr
          // → STR, areaCal → CAL.
          cb.Text = new[] { "PA", "STR", "CAL" }[Array.IndexOf(new[] { areaPa, areaStr, areaCal }, cb)];
          cb.AutoSize = true; cb.Enabled = false;
          cb.Margin = new Padding(2, 3, 6, 0);
          // A user change of area unticks ready, so the authorization has to be given again for
          // the new selection.
          cb.CheckedChanged += delegate(object s, EventArgs e) {
              if (syncingAreas) return;
              ready.Checked = false; UpdateReadyText(); RefreshButtons(); };
          areas.Controls.Add(cb);
      }
      parse.AutoSize = true; parse.Enabled = false;
      parse.Margin = new Padding(12, 3, 6, 0);
      areas.Controls.Add(parse);
      areaRow.Controls.Add(areas, 0, 0);
      ready.Dock = DockStyle.Fill;
      ready.Margin = new Padding(3, 0, 3, 0);
      ready.CheckedChanged += delegate { RefreshButtons(); };
      areaRow.Controls.Add(ready, 1, 0);
      layout.Controls.Add(areaRow, 0, 6);
      UpdateReadyText();

      recovery.Text = RecoveryText;
      recovery.Dock = DockStyle.Fill;
      recovery.Margin = new Padding(3, 0, 3, 0);
      recovery.Font = new Font("Segoe UI", 9F);
      // Starts disabled; the constructor does not enable it.
      recovery.Enabled = false;
      // A user toggle unticks ready and applies the recovery choice before the ready text and
      // buttons are refreshed.
      recovery.CheckedChanged += delegate(object s, EventArgs e) {
          if (syncingRecovery) return;
          ready.Checked = false; ApplyRecovery(); UpdateReadyText(); RefreshButtons();
      };
      layout.Controls.Add(recovery, 0, 7);

      var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
      Button(read, "2. Read ECM", delegate {
          // While manual identification runs, the same button stops reading instead of starting a
          // new read.
          if (ManualIdentificationRunning) { StopClassicReading(); return; }
          operation = IdentifyFromButton();
      });
      Button(flash, "3. Experimental programming", delegate { operation = ProgramOneStep(); });
      flash.BackColor = Color.FromArgb(165, 69, 19); flash.ForeColor = Color.White;
      Button(cancelRead, "Stop reading", delegate { StopClassicReading(); });
      Button(simulate, "Simulate", delegate { Simulate(); });
      Button(export, "Export log ZIP…", delegate { Export(); });
      // Dock is reset to None so the flow panel keeps the fixed 170×39 size for every action
      // button.
      foreach (Button button in new[] { read, flash, cancelRead, simulate, export })
      {
          button.Dock = DockStyle.None;
          button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
          button.Size = new Size(170, 39);
          actions.Controls.Add(button);
      }
      layout.Controls.Add(actions, 0, 8);

      var observationSurface = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
      observationSurface.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
      observationSurface.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
      observationSurface.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      state.Text = "Select a file to identify it. Before connecting, the app only inspects the local file.";
      state.Dock = DockStyle.Fill; observationSurface.Controls.Add(state);
      progress.Dock = DockStyle.Fill; observationSurface.Controls.Add(progress);
      detail.Multiline = true; detail.ReadOnly = true; detail.ScrollBars = ScrollBars.Vertical;
      detail.Dock = DockStyle.Fill; detail.BackColor = Color.White;
      detail.Font = new Font("Consolas", 9F); observationSurface.Controls.Add(detail);
      layout.Controls.Add(observationSurface, 0, 9);

      logPath.Text = "Logs are saved automatically on the laptop connected to the adapter.";
      logPath.Dock = DockStyle.Fill; logPath.AutoEllipsis = true;
      logPath.Font = new Font("Segoe UI", 9F);
      logPath.Padding = new Padding(0, 4, 0, 0);
      layout.Controls.Add(logPath, 0, 10);

            // A different adapter or protocol makes any earlier target invalid.
            adapter.SelectedIndexChanged += delegate { InvalidateTarget(); };
            protocol.SelectedIndexChanged += delegate { InvalidateTarget(); };

      FormClosing += delegate(object s, System.Windows.Forms.FormClosingEventArgs e) {
          // While busy, closing is cancelled. The message depends on the flags: writing first,
          // then connecting, otherwise reading.
          if (busy) { e.Cancel = true; state.Text = writing ? "Programming is in progress. Maintain power and connection; do not close the app." : connecting ? "Connecting to the adapter. Select Stop reading and wait for the connection to close." : "Reading the ECM. Select Stop reading and wait for the connection to close."; }
      };
      // Activation state, the driver list, identification and button states are all filled in
      // before the form is first shown.
      RefreshActivation(false); Scan(); RenderRecognition(); RefreshButtons();
      Shown += delegate(object a, System.EventArgs b) {
          // The online check runs only when a token is present and the form is not in preview.
          if (MiroviaLic.CoToken && !preview)
              MiroviaLic.KiemNgam(delegate(MiroviaKq kq, string loi) {
                  // The callback may run off the UI thread, so its work is marshalled with
                  // BeginInvoke. The empty catch drops any exception from BeginInvoke itself, such
                  // as when the form's handle no longer exists.
                  try { BeginInvoke(new Action(delegate {
                      // Only a TuChoi result writes its error text to the log, but activation is
                      // refreshed for every result.
                      if (kq == MiroviaKq.TuChoi)
                          Append("Mirovia: " + loi);
                      RefreshActivation(true);
                  })); } catch { }
              });
      };
  }

  /// <summary>
  /// Checks the typed code against this machine's code and today's date. On Ok it stores the code
  /// under root, clears the box, logs the term and returns. Otherwise it may try the Mirovia token
  /// path or log one of three error messages.
  /// </summary>
  private void ApplyActivation()
  {
      string code = activationBox.Text;
      // DateTime.Today carries no time of day, so expiry is judged by calendar day.
      ActivationResult result = Activation.Kiem(code, Activation.MachineCode, DateTime.Today);
      if (result.State == ActivationState.Ok) {
          Activation.LuuMa(root, code);
          activationBox.Clear();
          // With no HanDung the code has no end date and the message says so. Otherwise the end
          // date is shown as day/month/year.
          string term = result.HanDung.HasValue
              ? " — dùng tới hết " + result.HanDung.Value.ToString("dd/MM/yyyy") + "."
              : " — vĩnh viễn.";
          Append("Đã kích hoạt máy " + Activation.MachineCodeDisplay + term);
          RefreshActivation(true);
          return;
      }
      // An expired code is never retried as a Mirovia token; the expired message wins. Any other
      // failed code that GiongToken accepts is passed on in normalized form, and the offline error
      // messages are skipped for it.
      if (result.State != ActivationState.HetHan && MiroviaLic.GiongToken(code)) {
          ThuTokenMirovia(MiroviaLic.ChuanHoaToken(code));
          return;
      }
      // Three outcomes: HetHan shows the end date, SaiMa asks for a new code and shows the machine
      // code, and any other state lists the accepted code formats.
      string message;
      // This branch reads HanDung.Value, so a HetHan result is expected to carry an end date.
      if (result.State == ActivationState.HetHan)
          message = "Mã đúng máy nhưng đã hết hạn " + result.HanDung.Value.ToString("dd/MM/yyyy") + ". Xin mã mới.";
      else if (result.State == ActivationState.SaiMa)
          message = "Mã không đúng cho máy này. Gửi lại mã máy " + Activation.MachineCodeDisplay + " để được cấp mã.";
      else
          message = "Dán mã kích hoạt 20 ký tự (offline) hoặc mã máy Mirovia (20 ký tự / 48 hex).";
      // Every failed path that reaches here logs its message and refreshes activation with true,
      // just as the success path does.
      Append(message);
      RefreshActivation(true);
  }
    }
}
