using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Linq; using System.Text; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace MelviRo.Maxxforce.Renrimex {
 /// <summary>
 /// RenriMex simulation: the plan's areas and segments, a fault scenario, the session run against the
 /// in-memory ECM (no adapter, nothing sent to a vehicle), the events and the final status, and the
 /// result with its events saved as JSON under the root. In preview nothing runs and nothing is saved.
 /// </summary>
 internal sealed class RenrimexSimulationForm : Form {
  /// <summary>
  /// The order must follow the numeric values of EcmScenario: SelectedIndex is cast to EcmScenario,
  /// and the parsed scenario name indexes back into this array.
  /// </summary>
  static readonly string[] ScenarioText={"Bình thường","ACK cũ (khối trước)","Phản hồi sai thứ tự","Mất phản hồi"};
  static readonly Color Ink=Color.FromArgb(32,51,64), Silver=Color.FromArgb(237,241,244), Blue=Color.FromArgb(23,107,145), Amber=Color.FromArgb(167,92,19);
  readonly FlashImage image; readonly string root; readonly bool preview;
  readonly ListView areas=new ListView{Name="areas"}, events=new ListView{Name="events"};
  readonly ComboBox scenario=new ComboBox{Name="scenario"}; readonly Button run=new Button{Name="run"}, save=new Button{Name="save"};
  readonly ProgressBar progress=new ProgressBar{Name="progress"}; readonly Label status=new Label{Name="status"};
  /// <summary>
  /// This is filled by the saveDurable callback during a run and saved as Durable in the JSON.
  /// </summary>
  readonly Dictionary<string,object> durable=new Dictionary<string,object>();
  SimulationResult last;
  /// <summary>
  /// In preview the run button and the scenario list are disabled in Build, and RunScenario and
  /// SaveResult return null.
  /// </summary>
  internal RenrimexSimulationForm(FlashImage image,string root,bool preview){this.image=image;this.root=root;this.preview=preview;Text="Mô phỏng RenriMex · "+image.Module.Name+" · ECM trong bộ nhớ";ClientSize=new Size(980,640);MinimumSize=new Size(820,560);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",9.5f);ForeColor=Ink;BackColor=Silver;Build();}
  void Build(){
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=5};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));layout.RowStyles.Add(new RowStyle(SizeType.Percent,35));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));layout.RowStyles.Add(new RowStyle(SizeType.Percent,65));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));Controls.Add(layout);
   var head=new Label{Dock=DockStyle.Fill,Font=new Font("Segoe UI",10f,FontStyle.Bold),Text="KẾ HOẠCH "+image.Module.Name+" · "+RenrimexSession.PlanWire(image)+"\n"+FlashImage.AreaLabel(image.AreaNames)+" · "+image.TotalBytes.ToString("N0")+" byte · "+(image.InputName??Path.GetFileName(image.SourcePath))+(image.SkippedAreas.Length>0?" · bỏ qua "+FlashImage.AreaLabel(image.SkippedAreas):"")};layout.Controls.Add(head,0,0);
   areas.Dock=DockStyle.Fill;areas.View=View.Details;areas.FullRowSelect=true;areas.Columns.Add("Vùng",140);areas.Columns.Add("ID",44);areas.Columns.Add("Bắt đầu",100);areas.Columns.Add("Kết thúc",100);areas.Columns.Add("Byte",110);areas.Columns.Add("SHA-256",420);
   // There is one row per segment, and the end address is inclusive: Start 0x001000 with Length
   // 0x100 shows 0x0010FF. The hash covers the segment's full length.
   foreach(var a in image.Areas)foreach(var s in a.Segments)areas.Items.Add(new ListViewItem(new[]{a.Definition.Name,a.Definition.Id.ToString(),"0x"+s.Start.ToString("X6"),"0x"+(s.Start+s.Length-1).ToString("X6"),s.Length.ToString("N0"),EnginePackage.Hash(s.Copy(0,s.Length))}));
   layout.Controls.Add(areas,0,1);
   var bar=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};bar.Controls.Add(new Label{Text="Tình huống",AutoSize=false,Width=80,Height=28,TextAlign=ContentAlignment.MiddleLeft});
   scenario.DropDownStyle=ComboBoxStyle.DropDownList;scenario.Width=220;scenario.Items.AddRange(ScenarioText);scenario.SelectedIndex=0;bar.Controls.Add(scenario);
   run.Text="Chạy mô phỏng";run.Width=140;run.Height=30;run.FlatStyle=FlatStyle.Flat;run.BackColor=Blue;run.ForeColor=Color.White;run.Click+=(s,e)=>RunScenario();bar.Controls.Add(run);
   save.Text="Lưu JSON";save.Width=110;save.Height=30;save.FlatStyle=FlatStyle.Flat;save.BackColor=Color.White;save.Enabled=false;save.Click+=(s,e)=>SaveResult();bar.Controls.Add(save);
   // Math.Max keeps Maximum at least 1 when the plan holds no bytes.
   progress.Width=300;progress.Height=24;progress.Maximum=Math.Max(1,image.TotalBytes);bar.Controls.Add(progress);layout.Controls.Add(bar,0,2);
   // The event list is virtual: a full plan logs thousands of frames.
   events.Dock=DockStyle.Fill;events.View=View.Details;events.FullRowSelect=true;events.VirtualMode=true;events.Columns.Add("ms",80);events.Columns.Add("Loại",80);events.Columns.Add("Nội dung",430);events.Columns.Add("Byte",60);events.Columns.Add("Header",260);
   // The Bytes cell is left empty for events without a header. last is set before any row is
   // requested, because VirtualListSize stays 0 until a run finishes.
   events.RetrieveVirtualItem+=(s,e)=>{var v=last.Events[e.ItemIndex];e.Item=new ListViewItem(new[]{v.VirtualMilliseconds.ToString(),v.Kind,v.Detail,v.HeaderHex==null?"":v.Bytes.ToString(),v.HeaderHex??""});};
   layout.Controls.Add(events,0,3);
   status.Dock=DockStyle.Fill;status.ForeColor=Amber;status.Text=preview?"Chế độ xem trước — không chạy mô phỏng.":"Chọn tình huống rồi Chạy mô phỏng. Không cần adapter, không gửi lệnh đến xe.";layout.Controls.Add(status,0,4);
   if(preview)run.Enabled=scenario.Enabled=false;
  }
  /// <summary>
  /// One session on a fresh in-memory ECM with the chosen scenario. EDC7 parameters handed to
  /// saveDurable are kept for the saved JSON.
  /// </summary>
  internal SimulationResult RunScenario(){
   if(preview)return null;
   // Values from an earlier run are dropped, so the saved JSON holds only this run's durable
   // parameters.
   durable.Clear();Cursor=Cursors.WaitCursor;
   // Each run gets a fresh OfflineEcmBus, and an index of -1 (nothing selected) falls back to
   // scenario 0. With CancellationToken.None the run cannot be cancelled and blocks the UI thread
   // until it returns.
   try{var ecm=new OfflineEcmBus(image,(EcmScenario)Math.Max(0,scenario.SelectedIndex));last=new RenrimexSession(image,new SimulationProgrammingBus(ecm),CancellationToken.None,(name,value)=>durable[name]=value).Run();}
   finally{Cursor=Cursors.Default;}
   // Value is clamped because ProgressBar throws when Value exceeds Maximum.
   events.VirtualListSize=last.Events.Count;if(last.Events.Count>0)events.EnsureVisible(last.Events.Count-1);progress.Value=Math.Min(progress.Maximum,last.AcknowledgedBytes);
   status.ForeColor=last.Status=="SIMULATION_VERIFIED"?Blue:Amber;
   // Enum.Parse needs last.Scenario to hold an EcmScenario member name. Its numeric value picks
   // the label from ScenarioText.
   status.Text=last.Status+" · "+ScenarioText[(int)Enum.Parse(typeof(EcmScenario),last.Scenario)]+" · ACK "+last.AcknowledgedBytes.ToString("N0")+" / "+image.TotalBytes.ToString("N0")+" byte · khớp bộ nhớ "+last.VerifiedBytes.ToString("N0")+" · bỏ qua "+last.IgnoredReplies+" phản hồi · vùng xong "+last.CompletedAreas+" · erase "+(last.EraseAttempted?"đã chạy":"chưa chạy")+(last.EcmSerialHex==null?"":" · serial "+last.EcmSerialHex)+(last.Failure==null?"":"\n"+last.Failure);
   save.Enabled=true;return last;
  }
  /// <summary>The last result with its events, the plan and any durable copies, as JSON under root/renrimex-simulations.</summary>
  internal string SaveResult(){
   // Nothing is saved in preview or before the first run.
   if(preview||last==null)return null;
   // The timestamp has one-second resolution. Six hex characters of a GUID keep two saves in the
   // same second from colliding.
   try{string folder=Path.Combine(root,"renrimex-simulations");Directory.CreateDirectory(folder);string path=Path.Combine(folder,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+last.Scenario+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".json");
    // MaxJsonLength is raised because the serializer's default limit would reject a large event
    // list. The file is written as UTF-8 without a BOM.
    File.WriteAllText(path,new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(new{Version=AppVersion.Text,SavedLocal=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),HardwareAccessed=false,Result=last,Durable=durable}),new UTF8Encoding(false));
    status.Text="Đã lưu kết quả mô phỏng: "+path;return path;}
   catch(Exception ex){status.Text="Không lưu được kết quả: "+ex.Message;return null;}
  }
 }
}
