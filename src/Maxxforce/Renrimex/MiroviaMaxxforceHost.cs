/*
 * Wraps an embedded test form as a child control that a host application can dock. The constructor
 * starts licensing with the configuration file and builds the form as a non-top-level child. It
 * routes the form's permission and busy reports back through this wrapper. ActivateSession and
 * TryLeave switch the shared active flag that permission depends on. ClassicParts hands the form's
 * controls and state readers to the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelviRo.Lic;
namespace MelviRo.Maxxforce.Renrimex {
    public sealed class MiroviaMaxxforceHost : UserControl {
        private readonly VehicleTestForm view;
        private bool active;
        public static Action<Form> PrepareDialog;
        /// <summary>
        /// The constructor passes this palette to the form, so it must be set before a host is
        /// created.
        /// </summary>
        public static Color[] HostPalette;
        public static Func<string, float, FontStyle, Font> UiFont;
        public static void ConfigureSecurity(Func<string, byte[], byte[]> calculate, Action ready, Action end) { RemoteAuthentication.Provider = calculate; RemoteAuthentication.Ready = ready; RemoteAuthentication.End = end; }
        public event Action<bool> BusyChanged;
        public bool Busy { get { return view.HostBusy; } }
        public MiroviaMaxxforceHost(string dataRoot, string configurationFile, Func<bool> permission) {
            if (permission == null) throw new ArgumentNullException("permission");
            MiroviaLic.Nap(new[] { "/cau-hinh:" + configurationFile });
            view = new VehicleTestForm(dataRoot, false, null);
            view.HostSetPalette(HostPalette);
            // Permission holds only while a session is active and the host callback agrees.
            // TryLeave clears active, which revokes permission without replacing this delegate.
            view.HostPermission = () => active && permission();
            // Copies the event to a local before invoking, so a handler removed in between cannot
            // cause a call on null.
            view.HostBusyChanged = value => { var handler = BusyChanged; if (handler != null) handler(value); };
            // Strips top-level chrome and size limits so the form fills this control as an
            // ordinary child.
            view.TopLevel = false; view.FormBorderStyle = FormBorderStyle.None; view.MinimumSize = Size.Empty; view.AutoScaleMode = AutoScaleMode.None; view.Dock = DockStyle.Fill; Controls.Add(view);
            // Show followed by Hide forces the form's handle and controls to be created while
            // leaving it hidden.
            view.ConfigureMxWorkspace(this); view.Show(); view.Hide();
        }
        /// <summary>
        /// Throws while busy, unlike TryLeave, which only reports failure. Otherwise it enables
        /// permission and resets the form's target.
        /// </summary>
        public void ActivateSession() { if (Busy) throw new InvalidOperationException("Cannot reopen Maxxforce while an operation is running."); active = true; view.HostResetTarget(); }
        /// <summary>
        /// While busy, returns false and leaves the session active, so the host must keep the view
        /// until BusyChanged reports false.
        /// </summary>
        public bool TryLeave() { if (Busy) return false; active = false; view.HostResetTarget(); return true; }
        public Func<float> HostScale { set { view.HostScale = value; view.HostRescale(); } }
        public void ApplyHostScale() { view.HostRescale(); }
        public void ApplyPalette(Color[] palette) { view.HostApplyPalette(palette); }
        public string HostStatusText() { return view.MxStatus; }
        public int HostStatusTone() { return view.MxTone; }
        public ClassicParts Parts { get { return view.MxParts; } }
    }
    public sealed class ClassicParts {
        public ComboBox Adapter, Protocol, EcmType;
        public Button Rescan, CheckAdapter, LoadFile, OpenZip, Identify, Flash, Export, Modules, Simulate;
        public Control File;
        public TextBox ZipPassword, Log;
        public CheckBox Pa, Str, Cal, Recovery, Ready, Parse;
        public Label State;
        public Func<int> Progress, MessageTone, StatusTone;
        public Func<string> Message, FlashStatus, PlanNote, EcmEmpty, StatusText, FileMeta;
        public Func<bool> Busy, ShowRecovery, CanCorrect, CanExport;
        public Func<System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>>> Ecm, Plan;
        public Action CorrectChecksum, ExportLogs, ShowModules, ShowCodeLibrary;
    }
}
