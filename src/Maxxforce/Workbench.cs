/*
 * Builds the main window where a user loads a BIN/NAV file for recognition, picks an RP1210
 * adapter and protocol, saves a session, and opens the simulation, capture log or session folder.
 * A chosen file goes through PickBin into the shared PreparationState, and RenderPreparation then
 * copies its recognition result into the left panel. Adapter data flows from AdapterInventory.Read
 * through Scan into the list, and SelectAdapter derives the protocol radios and button states from
 * the selected entry. A running engine process or an open capture window works as a lock: while
 * either exists, scanning, file picking and closing the form are refused. In preview mode every
 * button in mutationButtons is disabled, and the mutating methods return early.
 */
using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.Linq; using System.Windows.Forms;
namespace MelviRo.Maxxforce {
sealed class Workbench : Form {
 /// <summary>
 /// preview is fixed at construction and checked again inside each action, so a control that gets
 /// re-enabled still cannot change anything in preview mode. root is the base folder for the
 /// sessions and driver-captures subfolders.
 /// </summary>
 readonly bool preview; readonly string root;
 readonly ListView adapters=new ListView(); readonly Label fileName=new Label(), fileDetail=new Label(), adapterDetail=new Label(), driverCount=new Label(), stage=new Label(), activity=new Label();
 readonly TextBox note=new TextBox(), ecmChoice=new TextBox(); readonly RadioButton can=new RadioButton(), ata=new RadioButton();
 /// <summary>
 /// preparation owns the selected file and its recognition result; the bin property below reads
 /// through it.
 /// </summary>
 readonly PreparationState preparation=new PreparationState(); Button openEngine=new Button(), saveSession=new Button(), pickBin=new Button();
 /// <summary>
 /// Buttons listed here are disabled together in preview mode and re-enabled together when the
 /// engine or capture window closes; the guide button is deliberately left out.
 /// </summary>
 readonly System.Collections.Generic.List<Button> mutationButtons=new System.Collections.Generic.List<Button>();
 BinRecord bin { get { return preparation.Bin; } }
 /// <summary>
 /// While this window is open and not disposed, it locks adapter, protocol, file and rescan
 /// controls through ApplyCaptureLock, and it blocks closing the form.
 /// </summary>
 MelviRo.Maxxforce.Capture.CaptureForm captureWindow;
 /// <summary>
 /// rescanning is true only while Scan rebuilds the list, so list selection events raised during
 /// the rebuild are ignored. lastAdapterKey records which entry the radios were last reset for.
 /// </summary>
 System.Collections.Generic.List<AdapterEntry> entries; WorkSession session; Process engine; Timer monitor=new Timer(); string lastAdapterKey; bool rescanning;
 static readonly Color Navy=Color.FromArgb(25,53,74), Blue=Color.FromArgb(23,107,145), Ink=Color.FromArgb(32,51,64), Silver=Color.FromArgb(237,241,244), Amber=Color.FromArgb(167,92,19);
 /// <summary>
 /// Build must run before Scan, because Scan writes into controls that Build creates. The monitor
 /// polls WatchEngine every 900 ms. The closing handler cancels the close and explains why while an
 /// engine process is still running, or brings an open capture window to the front.
 /// </summary>
 public Workbench(string storageRoot,bool previewOnly){root=storageRoot;preview=previewOnly;Text="MelviRo Maxxforce Flash · 0.4.0 · RenriMex / ECM mô phỏng";ClientSize=new Size(1160,680);MinimumSize=new Size(1110,690);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",9.5f);ForeColor=Ink;BackColor=Silver;AutoScaleMode=AutoScaleMode.Dpi;Build();Scan();monitor.Interval=900;monitor.Tick+=(s,e)=>WatchEngine();FormClosing+=(s,e)=>{if(engine!=null&&!engine.HasExited){e.Cancel=true;activity.Text="Đóng bàn flash 4.11 trước. Bộ giao diện không ngắt phiên đang chạy.";}else if(captureWindow!=null&&!captureWindow.IsDisposed){e.Cancel=true;captureWindow.Activate();activity.Text="Đóng cửa sổ nhật ký driver sau khi khôi phục cấu hình ghi.";}};}
 static Label TextLabel(string text,Font font){return new Label{Text=text,AutoSize=false,Font=font??new Font("Segoe UI",9.5f),ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft};}
 /// <summary>
 /// The action is wrapped in a Click lambda. Primary buttons get a filled blue style; the others
 /// are white with a light border.
 /// </summary>
 Button ButtonFor(string text,Action action,bool primary){Button b=new Button{Text=text,Height=37,FlatStyle=FlatStyle.Flat};b.BackColor=primary?Blue:Color.White;b.ForeColor=primary?Color.White:Ink;b.Cursor=Cursors.Hand;b.Font=new Font("Segoe UI",9.5f,FontStyle.Bold);b.FlatAppearance.BorderColor=primary?Blue:Color.FromArgb(204,215,221);b.Click+=(s,e)=>action();return b;}
  void Build(){
   Panel nav=new Panel{Dock=DockStyle.Left,Width=194,BackColor=Navy}; Label brand=TextLabel("MELVIRO",new Font("Bahnschrift",19,FontStyle.Bold));brand.ForeColor=Color.White;brand.SetBounds(19,28,174,35);nav.Controls.Add(brand); var small=TextLabel("MAXXFORCE\nFLASH WORKSPACE",new Font("Bahnschrift",11,FontStyle.Regular));small.ForeColor=Color.FromArgb(176,206,220);small.SetBounds(21,70,168,49);nav.Controls.Add(small);
   var workbench=TextLabel("  Bàn công việc",new Font("Segoe UI",10,FontStyle.Bold));workbench.BackColor=Blue;workbench.ForeColor=Color.White;workbench.SetBounds(0,160,194,44);nav.Controls.Add(workbench);
   // Adding these buttons to mutationButtons makes preview mode disable them. The guide button is
   // not added, so it stays usable in preview.
   Button openCapture=ButtonFor("Khôi phục nhật ký",OpenCapture,false);openCapture.SetBounds(19,226,156,37);nav.Controls.Add(openCapture);mutationButtons.Add(openCapture); Button saved=ButtonFor("Hồ sơ đã lưu",()=>OpenFolder(Path.Combine(root,"sessions")),false);saved.SetBounds(19,276,156,37);nav.Controls.Add(saved);mutationButtons.Add(saved); Button guide=ButtonFor("Hướng dẫn",ShowGuide,false);guide.SetBounds(19,326,156,37);nav.Controls.Add(guide);
   Button simulation=ButtonFor("Mô phỏng RenriMex",OpenRenrimex,false);simulation.SetBounds(19,376,156,37);nav.Controls.Add(simulation);mutationButtons.Add(simulation);
   Label footer=TextLabel("MELVIRO 0.4.0\nRenriMex: ECM mô phỏng\n\nHộp thật\nChưa được xác minh",new Font("Segoe UI",9));footer.ForeColor=Color.FromArgb(181,203,216);footer.Dock=DockStyle.Bottom;footer.Height=152;footer.Padding=new Padding(21,0,10,12);nav.Controls.Add(footer);
   Controls.Add(nav);
   // Row heights are 88 px for the title, the remaining space for the main panels, 110 px for the
   // note and actions, and 48 px for the status line.
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(25,19,25,17),ColumnCount=1,RowCount=4};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,88));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,110));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));Controls.Add(layout);layout.BringToFront();
   var title=new Panel{Dock=DockStyle.Fill}; Label t=TextLabel("MAXXFORCE FLASH",new Font("Bahnschrift",27,FontStyle.Bold));t.SetBounds(0,0,650,46);title.Controls.Add(t);Label sub=TextLabel("Nhận dạng ECM-32 / NS9 từ nội dung BIN/NAV. Thử luồng RenriMex bằng ECM mô phỏng.",null);sub.SetBounds(2,48,850,26);sub.ForeColor=Color.FromArgb(92,111,123);title.Controls.Add(sub);layout.Controls.Add(title,0,0);
   var main=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,39));main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,61));layout.Controls.Add(main,0,1);
   Panel file=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(18),Margin=new Padding(0,0,12,0)}; Label ft=TextLabel("NHẬN DẠNG FILE",new Font("Bahnschrift",13,FontStyle.Bold));ft.SetBounds(18,13,320,32);file.Controls.Add(ft);
   // The resize handler sets every child of the file panel to the client width minus 36, which
   // matches the 18 px padding on each side, with a floor of 30. For example, a client width of
   // 316 gives controls 280 px wide.
   pickBin.Text="1. Thêm file BIN / NAV…";pickBin.FlatStyle=FlatStyle.Flat;pickBin.BackColor=Color.White;pickBin.SetBounds(18,53,280,36);pickBin.Click+=(s,e)=>PickBin();file.Controls.Add(pickBin);mutationButtons.Add(pickBin);fileName.Text="Chưa chọn file";fileName.Font=new Font("Segoe UI",11,FontStyle.Bold);fileName.AutoEllipsis=true;fileName.SetBounds(18,98,280,41);file.Controls.Add(fileName);fileDetail.Font=new Font("Segoe UI",9);fileDetail.SetBounds(18,146,280,66);file.Controls.Add(fileDetail);Label rc=TextLabel("2. ECM gợi ý từ nội dung file",new Font("Segoe UI",10,FontStyle.Bold));rc.SetBounds(18,216,280,26);file.Controls.Add(rc);ecmChoice.ReadOnly=true;ecmChoice.BackColor=Color.White;ecmChoice.ForeColor=Ink;ecmChoice.Font=new Font("Segoe UI",11,FontStyle.Bold);ecmChoice.BorderStyle=BorderStyle.FixedSingle;ecmChoice.SetBounds(18,246,280,28);file.Controls.Add(ecmChoice);stage.ForeColor=Amber;stage.Font=new Font("Segoe UI",9);stage.SetBounds(18,285,280,57);file.Controls.Add(stage);Button reviewRecognition=ButtonFor("3. Xem chi tiết nhận dạng",ReviewPreparation,false);reviewRecognition.SetBounds(18,346,280,35);file.Controls.Add(reviewRecognition);mutationButtons.Add(reviewRecognition); foreach(Control ctl in file.Controls)ctl.Anchor=AnchorStyles.Top|AnchorStyles.Left;file.Resize+=(s,e)=>{foreach(Control ctl in file.Controls)ctl.Width=Math.Max(30,file.ClientSize.Width-36);};main.Controls.Add(file,0,0);
   var devices=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(16),RowCount=5,ColumnCount=1,Margin=Padding.Empty};devices.RowStyles.Add(new RowStyle(SizeType.Absolute,38));devices.RowStyles.Add(new RowStyle(SizeType.Percent,100));devices.RowStyles.Add(new RowStyle(SizeType.Absolute,34));devices.RowStyles.Add(new RowStyle(SizeType.Absolute,66));devices.RowStyles.Add(new RowStyle(SizeType.Absolute,25));
   var head=new Panel{Dock=DockStyle.Fill};Label ad=TextLabel("ADAPTER TRÊN LAPTOP",new Font("Bahnschrift",13,FontStyle.Bold));ad.SetBounds(0,0,320,33);head.Controls.Add(ad);Button scan=ButtonFor("Quét lại",Scan,false);scan.Width=92;scan.Dock=DockStyle.Right;head.Controls.Add(scan);mutationButtons.Add(scan);devices.Controls.Add(head,0,0);
   // The rescanning guard stops Clear and Items.Add during Scan from calling SelectAdapter once
   // per item. Scan calls SelectAdapter a single time after the list is rebuilt.
   adapters.Dock=DockStyle.Fill;adapters.View=View.Details;adapters.FullRowSelect=true;adapters.HideSelection=false;adapters.MultiSelect=false;adapters.BorderStyle=BorderStyle.None;adapters.Columns.Add("Driver / thiết bị",276);adapters.Columns.Add("ID",44);adapters.Columns.Add("Giao thức",260);adapters.SelectedIndexChanged+=(s,e)=>{if(!rescanning)SelectAdapter();};devices.Controls.Add(adapters,0,1);
    Panel protocol=new Panel{Dock=DockStyle.Fill};Label gt=TextLabel("Giao thức",null);gt.SetBounds(0,4,85,26);protocol.Controls.Add(gt);can.Text="CAN / J1939 250K";can.SetBounds(90,4,164,26);ata.Text="ATA / J1708";ata.SetBounds(270,4,137,26);protocol.Controls.AddRange(new Control[]{can,ata});devices.Controls.Add(protocol,0,2);can.CheckedChanged+=(s,e)=>UpdateOpenButton();ata.CheckedChanged+=(s,e)=>UpdateOpenButton();
   adapterDetail.Dock=DockStyle.Fill;adapterDetail.Padding=new Padding(0,9,0,0);adapterDetail.Text="Chọn một dòng để xem trạng thái.";devices.Controls.Add(adapterDetail,0,3);driverCount.Dock=DockStyle.Fill;driverCount.ForeColor=Color.FromArgb(101,119,131);driverCount.Font=new Font("Segoe UI",8.5f);devices.Controls.Add(driverCount,0,4);main.Controls.Add(devices,1,0);
   var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(0,15,0,0)};bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,310));Panel n=new Panel{Dock=DockStyle.Fill};Label nl=TextLabel("Ghi chú xe / công việc",null);nl.SetBounds(0,0,370,23);n.Controls.Add(nl);note.SetBounds(0,27,550,37);note.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;n.Controls.Add(note);bottom.Controls.Add(n,0,0);
   // A flat button does not grey itself out when disabled, so this handler recolors the open
   // button each time its Enabled state changes.
   Panel acts=new Panel{Dock=DockStyle.Fill};saveSession.Text="Lưu hồ sơ";saveSession.FlatStyle=FlatStyle.Flat;saveSession.BackColor=Color.White;saveSession.SetBounds(0,28,110,37);saveSession.Click+=(s,e)=>Save();acts.Controls.Add(saveSession);mutationButtons.Add(saveSession);openEngine.Text="Flash đã khóa";openEngine.FlatStyle=FlatStyle.Flat;openEngine.BackColor=Blue;openEngine.ForeColor=Color.White;openEngine.SetBounds(123,28,185,37);openEngine.Click+=(s,e)=>OpenEngine();acts.Controls.Add(openEngine);mutationButtons.Add(openEngine);openEngine.EnabledChanged+=(s,e)=>{openEngine.BackColor=openEngine.Enabled?Blue:Color.FromArgb(219,226,232);openEngine.ForeColor=openEngine.Enabled?Color.White:Color.FromArgb(99,113,122);};bottom.Controls.Add(acts,1,0);layout.Controls.Add(bottom,0,2);
   activity.Dock=DockStyle.Fill;activity.Font=new Font("Segoe UI",9);activity.ForeColor=Amber;activity.Text="FLASH HỘP THẬT ĐÃ KHÓA. Bản 0.4.0 có luồng RenriMex chạy với ECM mô phỏng; chưa có kiểm chứng trên hộp thật.";layout.Controls.Add(activity,0,3);
   // This fills the empty-file placeholder texts. The preview lock is applied after it, so nothing
   // later in Build re-enables a button.
   RenderPreparation();
   if(preview)foreach(Button b in mutationButtons)b.Enabled=false;
  }
  /// <summary>
  /// The key of the current selection is remembered before the list is cleared, and an entry with
  /// the same key is reselected afterwards; otherwise the first row is selected. An entry without a
  /// device shows the vendor name and dashes, and entries that cannot open are greyed. The counter
  /// counts distinct API names against all entries, so 2 drivers with 5 device configurations show
  /// "2 … · 5 …". On failure the open button is disabled, and finally always clears rescanning.
  /// </summary>
  void Scan(){if((engine!=null&&!engine.HasExited)||(captureWindow!=null&&!captureWindow.IsDisposed))return;try{string key=Selected==null?null:Selected.Key;System.Collections.Generic.List<string> warnings;entries=AdapterInventory.Read(out warnings);rescanning=true;adapters.BeginUpdate();adapters.Items.Clear();foreach(AdapterEntry entry in entries){string device=entry.Device==null?entry.Api.VendorName:entry.Device.Description;var item=new ListViewItem(new[]{entry.Api.Api+" · "+device,entry.Device==null?"—":Convert.ToString(entry.Device.DeviceId),entry.Device==null?"—":string.Join(", ",entry.Device.ProtocolStrings)}){Tag=entry,ForeColor=entry.CanOpen?Ink:Color.FromArgb(112,118,124)};adapters.Items.Add(item);if(entry.Key==key)item.Selected=true;}adapters.EndUpdate();if(adapters.SelectedItems.Count==0&&adapters.Items.Count>0)adapters.Items[0].Selected=true;driverCount.Text=entries.Select(e=>e.Api.Api).Distinct().Count()+" driver đăng ký · "+entries.Count+" cấu hình thiết bị · chưa kiểm tra cắm adapter";if(entries.Count==0)adapterDetail.Text="Không có đăng ký RP1210. Cài driver adapter trên laptop này rồi Quét lại.";SelectAdapter();}catch(Exception ex){adapterDetail.Text="Không đọc được danh sách: "+ex.Message;openEngine.Enabled=false;}finally{rescanning=false;}}
  /// <summary>
  /// Returns the AdapterEntry stored in the Tag of the first selected row, or null when nothing is
  /// selected.
  /// </summary>
  AdapterEntry Selected{get{return adapters.SelectedItems.Count==0?null:(AdapterEntry)adapters.SelectedItems[0].Tag;}}
  /// <summary>
  /// The radios are cleared only when the selected key differs from lastAdapterKey, so a rescan
  /// that keeps the same entry keeps the protocol choice. Each radio is enabled only when no engine
  /// exists and the entry supports that protocol. If exactly one is enabled it is checked
  /// automatically; if both are enabled the user must choose. A note is added when a device
  /// protocol string names J1939 (compared case-insensitively on the text before ':') but
  /// SupportedProtocols lacks it. ApplyCaptureLock runs last because the earlier lines can
  /// re-enable controls it must keep disabled.
  /// </summary>
  void SelectAdapter(){var a=Selected;if(a==null||a.Key!=lastAdapterKey){can.Checked=ata.Checked=false;lastAdapterKey=a==null?null:a.Key;}if(a!=null){adapterDetail.Text=a.Name+"\n"+a.Status;adapterDetail.ForeColor=a.CanOpen?Blue:Amber;}can.Enabled=engine==null&&a!=null&&a.SupportedProtocols.Contains("J1939");ata.Enabled=engine==null&&a!=null&&a.SupportedProtocols.Contains("J1708");if(!can.Enabled)can.Checked=false;if(!ata.Enabled)ata.Checked=false;if(!can.Checked&&!ata.Checked){if(can.Enabled&&!ata.Enabled)can.Checked=true;else if(ata.Enabled&&!can.Enabled)ata.Checked=true;}if(a!=null&&a.Device!=null&&a.Device.ProtocolStrings.Any(p=>p.Split(':')[0].Equals("J1939",StringComparison.OrdinalIgnoreCase))&&!a.SupportedProtocols.Contains("J1939"))adapterDetail.Text+="\nJ1939 chưa có khai báo 250K để dùng trong bản này.";UpdateOpenButton();saveSession.Enabled=!preview&&engine==null&&a!=null;ApplyCaptureLock();}
  /// <summary>
  /// Protocol maps the radios to "J1939", "J1708" or null, and the open button needs a non-null
  /// value. ApplyCaptureLock finds the rescan button by its caption, so renaming that caption would
  /// leave rescanning enabled during capture.
  /// </summary>
  string Protocol{get{return can.Checked?"J1939":ata.Checked?"J1708":null;}}void UpdateOpenButton(){openEngine.Enabled=FlashAccess.CanLaunch&&!preview&&engine==null&&Selected!=null&&Selected.CanOpen&&Protocol!=null;}void ApplyCaptureLock(){if(captureWindow==null||captureWindow.IsDisposed)return;adapters.Enabled=false;can.Enabled=ata.Enabled=false;pickBin.Enabled=false;foreach(Button b in mutationButtons)if(b.Text=="Quét lại")b.Enabled=false;}
  /// <summary>
  /// Clearing session means a later Save always writes a new session for the new file. Errors from
  /// SelectBin go to the status line, and RenderPreparation runs on both success and failure so the
  /// panel matches whatever preparation now holds.
  /// </summary>
  void PickBin(){if(preview||engine!=null||(captureWindow!=null&&!captureWindow.IsDisposed))return;using(OpenFileDialog d=new OpenFileDialog{Filter="BIN / NAV (*.bin;*.nav)|*.bin;*.nav|Tất cả file (*.*)|*.*",Title="Thêm file để nhận dạng Maxxforce DT",CheckFileExists=true})if(d.ShowDialog(this)==DialogResult.OK){try{preparation.SelectBin(d.FileName);session=null;activity.Text=preparation.ReviewText();}catch(Exception ex){activity.Text=ex.Message;}RenderPreparation();}}
  /// <summary>
  /// When there is no recognition result, fixed explanatory text is shown. Otherwise each missing
  /// field falls back to a placeholder, and the size is formatted with N0 using the current
  /// culture, for example 1048576 as "1,048,576". pickBin is enabled only when neither the engine
  /// nor the capture lock is active.
  /// </summary>
  void RenderPreparation(){var result=preparation.Recognition;fileName.Text=bin==null?"Chưa chọn file":bin.Name;fileDetail.Text=result==null?"Đọc mã bên trong file và đối chiếu mẫu.\nKhông dựa riêng vào tên hay dung lượng.\nKhông sửa hoặc chuyển đổi file.":bin.Bytes.ToString("N0")+" byte\nHọ: "+(result.CalibrationFamily??"Chưa nhận dạng")+"\nMã calibration: "+(result.CalibrationCode??"Chưa đọc được")+"\nStrategy: "+(result.StrategyId??"Chưa đọc được");ecmChoice.Text=preparation.Module??"Chưa nhận dạng";ecmChoice.ReadOnly=true;stage.Text=result==null?"Nhận dạng S4I6 / S4I60 / S4I61 từ nội dung. Có thể thử luồng RenriMex trong mục Mô phỏng.":result.Message;pickBin.Enabled=!preview&&engine==null&&(captureWindow==null||captureWindow.IsDisposed);UpdateOpenButton();}
  /// <summary>
  /// Throws unless the form was built in preview mode, so the file-loading path without a dialog
  /// cannot bypass the preview lock.
  /// </summary>
  internal void PreviewFile(string path){if(!preview)throw new InvalidOperationException("Chỉ dùng cho preview.");preparation.SelectBin(path);RenderPreparation();activity.Text=preparation.ReviewText();}
  /// <summary>
  /// The evidence, warnings and SHA-256 sections are added only when a recognition result exists.
  /// The locked-flash notice is always appended.
  /// </summary>
  void ReviewPreparation(){activity.Text=preparation.ReviewText();var result=preparation.Recognition;MessageBox.Show(this,"ECM gợi ý: "+(preparation.Module??"Chưa nhận dạng")+"\nFile: "+(bin==null?"Chưa chọn":bin.Name)+"\n\n"+preparation.ReviewText()+(result==null?"":"\n\nĐối chiếu:\n• "+string.Join("\n• ",result.Evidence)+"\n\nGiới hạn:\n• "+string.Join("\n• ",result.Warnings)+"\n\nSHA-256: "+bin.SHA256)+"\n\nFLASH HỘP THẬT ĐÃ KHÓA. Bản 0.4.0 có luồng RenriMex chạy với ECM mô phỏng; chưa có kiểm chứng trên hộp thật.","Kết quả nhận dạng file",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  /// <summary>
  /// Each refusal returns false and explains itself in the status line. A review code of
  /// "bin-changed" or "bin-unreadable" blocks saving and shows the matching review text.
  /// WorkSession.Create receives the note, protocol, module and recognition as they are at the
  /// moment of saving.
  /// </summary>
  bool Save(){if(preview||Selected==null)return false;if(bin==null){activity.Text="Thêm file trước khi lưu hồ sơ.";return false;}if(preparation.ReviewCode()=="bin-changed"||preparation.ReviewCode()=="bin-unreadable"){activity.Text=preparation.ReviewText();return false;}try{session=WorkSession.Create(root,bin,Selected,note.Text,Protocol,preparation.Module,preparation.Recognition);activity.Text="Đã lưu hồ sơ nhận dạng; tương thích hộp thật chưa xác minh: "+session.Folder;return true;}catch(Exception ex){MessageBox.Show(this,"Không lưu được hồ sơ: "+ex.Message);return false;}}
  /// <summary>
  /// Only restates the locked-flash message and re-evaluates the open button; no process is started
  /// here.
  /// </summary>
  void OpenEngine(){activity.Text="FLASH HỘP THẬT ĐÃ KHÓA. Bản 0.4.0 có luồng RenriMex chạy với ECM mô phỏng; chưa có kiểm chứng trên hộp thật.";UpdateOpenButton();}
  /// <summary>
  /// The exit code is read before Dispose, because it cannot be read afterwards. After the engine
  /// is cleared, controls are restored (buttons only outside preview) and SelectAdapter recomputes
  /// the radios. If writing the stage and note to the session fails, the save error stays visible
  /// because the method returns early.
  /// </summary>
  void WatchEngine(){if(engine==null||!engine.HasExited)return;int code=engine.ExitCode;engine.Dispose();engine=null;monitor.Stop();adapters.Enabled=note.Enabled=true;foreach(Button b in mutationButtons)b.Enabled=!preview;SelectAdapter();try{session.Record.Stage="4.11-closed";session.Add("4.11 đã đóng, process exit "+code+". Không suy kết quả ECM từ mã thoát.");}catch(Exception ex){activity.Text="4.11 đã đóng nhưng chưa lưu được hồ sơ: "+ex.Message;return;}activity.Text="4.11 đã đóng. Kết quả ECM chưa được xác minh bởi bộ giao diện.";}
  /// <summary>
  /// The folder is created first so that opening a fresh root does not fail. With UseShellExecute
  /// the shell opens the folder instead of trying to run it.
  /// </summary>
  void OpenFolder(string path){if(preview)return;try{Directory.CreateDirectory(path);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
  /// <summary>
  /// Only one capture window exists at a time; a second click brings the existing one to the front.
  /// EngineBusy lets the capture form check the engine itself. On close, controls are restored only
  /// when no engine is running. If setup throws after construction, the half-built window is
  /// disposed, and later IsDisposed checks then treat it as closed.
  /// </summary>
  void OpenCapture(){if(preview||engine!=null)return;if(captureWindow!=null&&!captureWindow.IsDisposed){captureWindow.Activate();return;}try{captureWindow=new MelviRo.Maxxforce.Capture.CaptureForm(Path.Combine(root,"driver-captures"));captureWindow.EngineBusy=()=>engine!=null&&!engine.HasExited;captureWindow.SetInitialContext(null,null,"");captureWindow.SetRecoveryOnly();captureWindow.FormClosed+=(s,e)=>{captureWindow=null;if(engine==null){adapters.Enabled=true;foreach(Button b in mutationButtons)b.Enabled=!preview;SelectAdapter();RenderPreparation();}};captureWindow.Show();ApplyCaptureLock();}catch(Exception ex){if(captureWindow!=null)captureWindow.Dispose();activity.Text="Chưa mở được nhật ký: "+ex.Message;}}
  void ShowGuide(){MessageBox.Show(this,"BẢN 0.4.0 — RENRIMEX / ECM MÔ PHỎNG\n\n1. Thêm BIN/NAV. App đọc mã bên trong file, phân biệt S4I6, S4I60 và S4I61. PBW2EJR0 thuộc S4I61 / NS9. NS1E00 được sửa thành MaxxForce 7 / S3V8.\n\n2. Mở Mô phỏng RenriMex để xem vùng STR/CAL và chạy luồng xác thực, erase, truyền dữ liệu, logistics, kết thúc phiên trên ECM trong bộ nhớ. Có tình huống ACK cũ, sai thứ tự, mất phản hồi.\n\n3. Kết quả và nhật ký mô phỏng có thể lưu thành JSON. Không cần adapter, không gửi lệnh đến xe.\n\n4. Flash hộp thật vẫn khóa: còn cần hoàn thiện đường RP1210, nhận dạng HW/SW và kiểm chứng phiên thực. App giữ nguyên nội dung BIN/NAV; không đổi checksum hoặc chuyển ZENC.","Hướng dẫn Maxxforce 0.4.0",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  /// <summary>
  /// Requires a loaded file. The image is loaded with its path and recorded SHA-256, and the dialog
  /// runs modally and is disposed by using. Any failure is shown in the status line.
  /// </summary>
  void OpenRenrimex(){if(preview)return;if(bin==null){activity.Text="Thêm file BIN/NAV trước khi mở mô phỏng.";return;}try{using(var form=new MelviRo.Maxxforce.Renrimex.RenrimexSimulationForm(MelviRo.Maxxforce.Renrimex.FlashImage.Load(bin.Path,bin.SHA256),root,false))form.ShowDialog(this);}catch(Exception ex){activity.Text=ex.Message;}}
 }}
