/*
 * Builds and drives the ECM programming workspace on this form. ConfigureMxWorkspace hides the
 * form's existing layout, re-parents the chosen controls and hands them, with delegates over live
 * form state, to a ClassicParts bundle. A 250 ms timer calls MxRefresh to recompute status text
 * and tone, while the message, ECM, plan and file-meta providers read the same shared fields
 * (target, image, recognition, tprogBytes, mxFileInspection, busy) whenever they are called.
 * Choosing an ECM type or connection resyncs the protocol list and rebuilds the Tprog image from
 * the remembered source bytes, and EcmTypeBlock checks that type, file, connection, adapter speed
 * and identified ECM agree. File inspection feeds a checksum-correction offer, and the Parse
 * helpers derive segment lists and output paths next to the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MelviRo.Security;
using MelviRo.Standalone.Preflight;

namespace MelviRo.Maxxforce.Renrimex {
internal sealed partial class VehicleTestForm : Form {
 // Presenter workspace of the Maxxforce module.

 void MxTexts() {
  // Runs on every refresh tick; MxSet skips the assignment when a caption already matches, so
  // unchanged captions are not rewritten each time.
  MxSet(scan,"Rescan"); MxSet(connect,"Check adapter"); MxSet(pick,"Load file");
  MxSet(read,ClassicIdentifyCaption); MxSet(flash,"Flash file");
  MxSet(export,"Export logs"); MxSet(modules,"Modules");
  MxSet(areaPa,"PA"); MxSet(areaStr,"STR"); MxSet(areaCal,"CAL");
  MxSet(parse,"Parse"); MxSet(recovery,"Recovery — interrupted ECM; verify serial before retry.");
  // When AreaLabel yields an empty label for the current area selection, the ready caption falls
  // back to the generic "the selected areas" wording.
  string area=FlashImage.AreaLabel(AreaSelection());
  MxSet(ready,"Engine OFF, stable power. I authorize "+(area.Length==0?"the selected areas":area)+" programming.");
 }
 static void MxSet(Control c,string text){ if(c.Text!=text)c.Text=text; }

 internal void ConfigureMxWorkspace(Control surface) {
  ConfigureMxTranslations(); SuspendLayout();
  // Every existing child is hidden first; only the controls listed in used are made visible again,
  // after being detached from their previous parents.
  foreach(Control old in Controls)old.Visible=false;
  // With AutoScaleMode.None the form does not rescale the re-parented controls. HookEcmType guards
  // itself, so repeated configuration does not stack handlers.
  AutoScaleMode=AutoScaleMode.None; HookEcmType();
  Control[] used=new Control[]{ecmType,adapter,protocol,scan,connect,file,pick,openZip,zipPassword,read,areaPa,areaStr,areaCal,parse,recovery,ready,flash,state,detail,export,modules,simulate};
  // Dock Fill with zero margin and minimum size leaves sizing entirely to whichever container
  // receives each control.
  foreach(Control c in used){ if(c.Parent!=null)c.Parent.Controls.Remove(c); c.Visible=true; c.Dock=DockStyle.Fill; c.MinimumSize=Size.Empty; c.Margin=Padding.Empty; }
  cancelRead.Visible=false; zipPassword.UseSystemPasswordChar=true;
  detail.Multiline=true; detail.ReadOnly=true; detail.WordWrap=true; detail.ScrollBars=ScrollBars.Vertical;
  CheckBox[] checksAll=new CheckBox[]{areaPa,areaStr,areaCal,parse,recovery,ready};
  foreach(CheckBox c in checksAll)c.AutoSize=false;
  MxTexts();
  // Providers are delegates rather than snapshots, so each call reads current form state.
  // FlashStatus picks the first match in this order: busy, a loaded file without a type, a type
  // without route, no plan with a Tprog error, a type block, no identified ECM, a write block, and
  // only then the review state.
  MxParts=new ClassicParts{EcmType=ecmType,Adapter=adapter,Protocol=protocol,Rescan=scan,CheckAdapter=connect,LoadFile=pick,OpenZip=openZip,Identify=read,Flash=flash,Export=export,Modules=modules,Simulate=simulate,File=file,ZipPassword=zipPassword,Log=detail,
   Pa=areaPa,Str=areaStr,Cal=areaCal,Parse=parse,Recovery=recovery,Ready=ready,State=state,
   Progress=delegate{return progress.Value;},Busy=delegate{return busy;},
   ShowRecovery=delegate{return RecoveryPossible || recovery.Checked;},Message=MxMessage,MessageTone=MxMessageTone,
   FlashStatus=delegate{return busy?(writing?"FLASH IN PROGRESS":"READ IN PROGRESS"):(image!=null||tprogBytes!=null)&&SelectedEcmType==null?"SELECT ECM TYPE":SelectedEcmType!=null&&!SelectedEcmTypeHasRoute?"NOT IN CLASSIC":image==null&&tprogError!=null?"NO PLAN FOR THIS TYPE":EcmTypeBlock()!=null?"ECM TYPE MISMATCH":target==null?"ECM NOT IDENTIFIED":target.WriteBlockReason!=null?"ECM / FILE BLOCKED":"ECM READ — REVIEW FILE";},
   StatusText=delegate{return MxStatus;},StatusTone=delegate{return MxTone;},
   Ecm=MxEcmFields,EcmEmpty=delegate{ return (identity.Text??"").Length>0?identity.Text:"No ECM information yet. Load the file and press Identify ECM."; },
   Plan=MxPlanFields,PlanNote=MxPlanNote,FileMeta=MxFileMeta,
   CanCorrect=delegate{return mxFileInspection!=null && mxFileInspection.CanCorrect && mxCheckedPayload!=null && !busy;},
   CorrectChecksum=delegate{ OfferClassicCorrection(true); },
   CanExport=delegate{return export.Enabled;},ExportLogs=Export,ShowModules=ShowModules,ShowCodeLibrary=ShowCodeLibrary};
  // The timer is disposed with the surface rather than the form, so polling stops when the
  // workspace surface goes away.
  System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250};
  timer.Tick+=delegate{MxRefresh();};
  timer.Start();
  surface.Disposed+=delegate{timer.Dispose();};
  // Both host callbacks become empty delegates, so any call through them does nothing in this
  // layout.
  HostRescale=delegate{};
  hostRepaint=delegate{};
  // One refresh runs before ResumeLayout so the first layout pass already sees current captions
  // and status.
  MxRefresh(); ResumeLayout(true);
 }
 /// <summary>
 /// RefreshClassicPlan runs first so a cleared recognition also clears the inspection. Tone is 3
 /// when busy, 4 when not activated or blocked, 0 when not identified, and 2 when identified; busy
 /// outranks everything, so a blocked ECM shows 3 while working.
 /// </summary>
 void MxRefresh(){
  RefreshClassicPlan();
  MxTexts();
  MxStatus=busy?(writing?"working — keep key ON":"reading ECM"):!activated?"activate Mirovia first":target==null?"ECM not identified":target.WriteBlockReason!=null?"ECM / file blocked":"ECM identified";
  MxTone=busy?3:!activated?4:target==null?0:target.WriteBlockReason!=null?4:2;
 }
 /// <summary>
 /// The first match wins: the ECM write block, then a ZIP that produced neither a plan nor a
 /// recognition (reusing the state label), then a type block, then the no-plan cases, and finally
 /// the plan-present wording.
 /// </summary>
 string MxMessage(){
  if(target!=null && target.WriteBlockReason!=null)return HostBlockText(target.WriteBlockReason);
  if(selectedZipPath!=null && image==null && recognition==null)return state.Text;
  string mismatch=EcmTypeBlock(); if(mismatch!=null)return mismatch;
  if(image==null){
   // The status comparison is exact and case-sensitive against the inspection's "MISMATCH" value.
   if(mxFileInspection!=null && mxFileInspection.Status=="MISMATCH")return "Checksum mismatch. Correct a new copy, then read ECM.";
   if(tprogBytes==null)return recognition==null?"Load a supported file to inspect its programming plan.":"Identification only — no programming plan for this file. See FILE PLAN.";
   return "Select the ECM type from the ECM label: Classic builds the TProg 4.11 plan for that type.";
  }
  if(image.Module.Tprog!=null)return "TProg " + image.Module.Name + " over " + ConnectionLabel((string)protocol.SelectedItem) + " — new route, not yet tested on a real ECM. Review the plan, ECM and areas.";
  return "Review the file, ECM and selected programming areas.";
 }
 /// <summary>
 /// Returns 0 only when a plan, no recognition, or remembered Tprog bytes coincide with no type
 /// block and no Tprog-routed plan. For example, a recognized file with no plan and no Tprog bytes
 /// gives 2, as does any Tprog plan.
 /// </summary>
 int MxMessageTone() {
  if(target!=null && target.WriteBlockReason!=null)return 2;
  if(selectedZipPath!=null && image==null && recognition==null)return 2;
  if(image!=null || recognition==null || tprogBytes!=null) { if(EcmTypeBlock()==null && !(image!=null && image.Module.Tprog!=null))return 0; }
  return 2;
 }
 /// <summary>
 /// Returns an empty list until an ECM is identified; otherwise it returns fixed rows with
 /// placeholders for missing values, followed by EcmInfoRows. The ECM type row maps the reported
 /// module, e.g. "S4I60" shows "ECM-32".
 /// </summary>
 IList<KeyValuePair<string,string>> MxEcmFields(){
  List<KeyValuePair<string,string>> list=new List<KeyValuePair<string,string>>();
  if(target==null)return list;
  list.Add(new KeyValuePair<string,string>("Calibration",target.Calibration??"Not reported"));
  list.Add(new KeyValuePair<string,string>("Module",target.Module??"Not reported"));
  list.Add(new KeyValuePair<string,string>("ECM type",EcmTypeOf(target.Module)??"Not reported"));
  list.Add(new KeyValuePair<string,string>("Software ID",target.SoftwareId??"Not reported"));
  list.Add(new KeyValuePair<string,string>("Component ID",target.ComponentId??"Not reported"));
  list.Add(new KeyValuePair<string,string>("VIN",EcmVinText()??"Not reported"));
  list.Add(new KeyValuePair<string,string>("NAME",target.AddressNameHex??"Not broadcast"));
  // Formats such as 650.5 become "650.5" and a battery reading of 12.6 becomes "12.60 V"; a
  // missing value shows "Not read".
  list.Add(new KeyValuePair<string,string>("RPM",target.Rpm.HasValue?target.Rpm.Value.ToString("0.###"):"Not read"));
  list.Add(new KeyValuePair<string,string>("Battery",target.BatteryVolts.HasValue?target.BatteryVolts.Value.ToString("0.00")+" V":"Not read"));
  list.AddRange(EcmInfoRows());
  return list;
 }
 /// <summary>
 /// Rows are added with null values rather than omitted when no inspection or image exists yet.
 /// </summary>
 IList<KeyValuePair<string,string>> MxPlanFields(){
  List<KeyValuePair<string,string>> list=new List<KeyValuePair<string,string>>();
  MaxxFileInspection inspection=mxFileInspection;
  list.Add(new KeyValuePair<string,string>("File module",inspection==null?null:(inspection.Module??"NOT IDENTIFIED")));
  list.Add(new KeyValuePair<string,string>("ECM type",image==null?null:(EcmTypeOf(image.Module.Name)??"NO CLASSIC ROUTE")+" ("+image.Module.Name+")"));
  // The suffix comes from the chosen connection: the ATAHS or 1 Mbit J1939 entries take
  // precedence, and otherwise a UDS profile adds the ISO-TP tag.
  if(image!=null && image.Module.Tprog!=null){ TprogProfile p=image.Module.Tprog; string routeSuffix=((string)protocol.SelectedItem)=="ATAHS"?" · ATAHS":(((string)protocol.SelectedItem)=="J1939:Baud=1000"?" · 1M":(p.Uds?" · UDS (ISO-TP)":""));
   // Hex fields are padded, e.g. Pgn 0xEF00 with Address 0 gives "CAN PGN 0xEF00 → 0x00"; an ATA
   // plan shows the two-digit MID instead.
   list.Add(new KeyValuePair<string,string>("Route","TProg 4.11 · "+(image.TprogAta?"ATA (J1708) MID 0x"+p.Mid.ToString("X2"):"CAN PGN 0x"+p.Pgn.ToString("X4")+" → 0x"+p.Address.ToString("X2"))+routeSuffix));
   if(image.TprogCrc!=null)list.Add(new KeyValuePair<string,string>("CRC (TProg)",image.TprogCrc));
   if(p.NameCheck)list.Add(new KeyValuePair<string,string>("BIN name",image.TprogBinName+(image.TprogNameOk?" — found in file":" — NOT in file"))); }
  // The overwrite warning is added only when the profile has a nonzero CrcT, the source is a plain
  // file (no archive hash), and the Tprog CRC note contains the literal marker text.
  if(image!=null && parse.Checked && parse.Enabled)list.Add(new KeyValuePair<string,string>("Parse","ON — writes .pta/.str/.cal"+((image.Module.Tprog!=null && image.Module.Tprog.CrcT!=0 && image.ArchiveSha256==null && image.TprogCrc!=null && image.TprogCrc.Contains("ĐÃ SỬA"))?" and OVERWRITES the BIN (CRC fix)":"")));
  list.Add(new KeyValuePair<string,string>("Checksum",inspection==null?null:inspection.Status));
  list.Add(new KeyValuePair<string,string>("Calibration",inspection==null?null:(inspection.Calibration??"NOT IDENTIFIED")));
  if(image!=null){
   list.Add(new KeyValuePair<string,string>("Areas",FlashImage.AreaLabel(image.AreaNames)));
   // Each segment adds its own row; for example, start 0x10000 with length 65536 shows "0x10000 ·
   // 65,536 bytes", with digit grouping following the current culture.
   foreach(PlannedArea area in image.Areas)foreach(ImageSegment seg in area.Segments)list.Add(new KeyValuePair<string,string>(FlashImage.ShortArea(area.Definition.Name),"0x"+seg.Start.ToString("X")+" · "+seg.Length.ToString("N0")+" bytes"));
  }
  return list;
 }
 /// <summary>
 /// Checks run in order: no recognition, then no plan (prefixed by the inspection reason if
 /// present), then no inspection; otherwise the inspection's reason is returned.
 /// </summary>
 string MxPlanNote(){ MaxxFileInspection inspection=mxFileInspection; if(recognition==null)return "Load a file to inspect its identity and checksum."; if(image==null)return (inspection!=null?inspection.Reason+" ":"")+"No eligible programming plan."; if(inspection==null)return "Review the programming areas before Flash file."; return inspection.Reason; }
 /// <summary>
 /// Returns null before any recognition; otherwise the file's module, when known, is followed by
 /// whether a plan exists.
 /// </summary>
 string MxFileMeta(){ if(recognition==null)return null; MaxxFileInspection inspection=mxFileInspection; return (inspection!=null && inspection.Module!=null ? inspection.Module+" · " : "")+(image!=null?"programming plan ready":"identification only"); }

 /// <summary>
 /// Index 0 holds the cue entry, and modules absent from EcmTypes get NoRouteTag appended to their
 /// label. The Tag predicate is true for index 0 and any tagged item, and false for out-of-range
 /// indices.
 /// </summary>
 static ComboBox TaoEcmType() {
  ComboBox c=new ComboBox {DropDownStyle=ComboBoxStyle.DropDownList, Name="EcmType"};
  c.Items.Add(EcmTypeCue);
  foreach(string t in TprogModules) // label for the operator; the value stays the module name
   c.Items.Add(Array.IndexOf(EcmTypes,t)>=0?t:t+NoRouteTag);
  c.SelectedIndex=0; c.MaxDropDownItems=c.Items.Count;
  c.Tag=new Predicate<int>(i=>i==0 || (i>0 && i<c.Items.Count && ((string)c.Items[i]).EndsWith(NoRouteTag)));
  return c;
 }

 // The ECM type is the operator's statement that picks the wire protocol; never default,
 // never infer the wire from a recognized family.
 void HookEcmType() {
  // ecmTypeHooked keeps the hook idempotent so both handlers are attached once.
  if(ecmTypeHooked)return; ecmTypeHooked=true;
  ecmType.SelectedIndexChanged+=delegate{
   // Clearing ready forces re-confirmation after any type change. Protocols are synced before the
   // rebuild so RebuildTprog reads the new connection selection.
   ready.Checked=false; string chosen=SelectedEcmType; SyncProtocols();
   if(tprogBytes!=null)RebuildTprog(true);
   Append(chosen==null?"ECM type cleared.":!SelectedEcmTypeHasRoute?"ECM type selected: "+chosen+" — Classic has no programming route for this type yet.":"ECM type selected: "+chosen+(image==null?"":" · file needs "+(EcmTypeOf(image.Module.Name)??image.Module.Name))+".");
   UpdateReadyText(); RefreshButtons();
  };
  // syncingProtocols suppresses the rebuild while SyncProtocols repopulates the list, whose
  // SelectedIndex=0 raises this event.
  protocol.SelectedIndexChanged+=delegate{ if(!syncingProtocols && tprogBytes!=null)RebuildTprog(true); };
 }
 // What the operator actually chose, without the selection or failure markers.
 internal string SelectedEcmType { get { if(ecmType.SelectedIndex<=0)return null; string s=(string)ecmType.SelectedItem; return s.EndsWith(NoRouteTag)?s.Substring(0,s.Length-NoRouteTag.Length):s; } }
 /// <summary>
 /// True only when the stripped selection appears in EcmTypes; a type that is only in TprogModules
 /// has no route.
 /// </summary>
 internal bool SelectedEcmTypeHasRoute { get { return Array.IndexOf(EcmTypes,SelectedEcmType)>=0; } }
 // RenriMex calls engines by their design name; Classic's ECM list uses the EMMA names
 // the controllers carry, so translate the recognized module id into them.
 internal static string EcmTypeOf(string module) {
  // Hard-coded module ids map first. Anything else resolves through the profile table, and only a
  // writable profile's name is returned, so unknown or non-writable modules yield null.
  switch(module) {
   case "S4I6": case "S4I60": return "ECM-32";
   case "S4I61": return "NS9 (I367)";
   case "EDC7": return "EDC7";
  }
  TprogProfile p=TprogProfiles.ByName(module);
  return p!=null && p.Writable?p.Name:null;
 }

 /// <summary>
 /// A writable profile expects the CAN list (the 1M variant when Can1M is set) followed by the ATA
 /// list when Ata is set. With no profile, or a non-writable one, only the J1939 list is expected.
 /// </summary>
 void SyncProtocols() {
  TprogProfile p=TprogProfiles.ByName(SelectedEcmType);
  string[] expected = p!=null && p.Writable? (p.Can? (p.Can1M?J1939Protocols1M:J1939Protocols) : new string[0]).Concat(p.Ata?AtaProtocols:new string[0]).ToArray() : J1939Protocols;
  // Returns early when the combo already holds exactly that sequence, so the selection and the
  // identified target are left untouched.
  if(protocol.Items.Cast<object>().Select(x=>x.ToString()).ToArray().SequenceEqual(expected))return;
  // The finally block resets the flag even if repopulating throws, so later protocol changes still
  // trigger rebuilds.
  syncingProtocols=true;
  try { protocol.BeginUpdate(); protocol.Items.Clear(); protocol.Items.AddRange(expected); protocol.EndUpdate(); protocol.SelectedIndex=0; }
  finally { syncingProtocols=false; }
  // The target is invalidated because the connection changed under it.
  InvalidateTarget(); Append("Connection: "+string.Join(" / ",expected)+(p!=null && p.Writable?" (TProg "+p.Name+")":"")+".");
 }

 // Why this (correctly recognized) file has no TProg route; null when the route exists.
 internal static string TprogRouteBlock(RecognitionResult r) {
  if(r==null)return null;
  // A suggested module means the file was recognized but no plan could be built; the message
  // states the file will not be re-routed to another type.
  if(r.SuggestedModule!=null)return "RenriMex recognized this file as "+r.SuggestedModule+" but could not build a programming plan (see log). It is not re-routed to another ECM type.";
  string m=r.RenrimexModule??"", reference=r.ReferenceModule??"";
  // DT-family files are detected by module id or by the reference prefix; the message shows the
  // module id when present, otherwise the reference.
  if(new[]{"S4I6","S4I60","S4I61","S3V8","S4V6"}.Contains(m) || reference.StartsWith("ECM-32",StringComparison.Ordinal) || reference.StartsWith("NS9",StringComparison.Ordinal))
   return "this file belongs to the DT family ("+(m.Length>0?m:reference)+"). Classic programs ECM-32 / NS9 only from files RenriMex recognizes (content + SID checksum).";
  if(m=="EDC7")return "this EDC7 file is not recognized by the EDC7 route. Classic programs EDC7 only from recognized files.";
  return null;
 }

 /// <summary>
 /// Both methods reset tprogError, so a new or forgotten source never carries an earlier error.
 /// </summary>
 void ForgetTprogSource() { tprogBytes=null; tprogPath=null; tprogError=null; tprogZip=null; }
 void KeepTprogSource(string path, ZipImageData zip, byte[] bytes) { tprogPath=path; tprogZip=zip; tprogBytes=bytes; tprogError=null; }
 // Build the TProg image from the remembered source for the current ECM/protocol choice.
 void RebuildTprog(bool announce) {
  // The guard returns before image is touched while busy, so the plan is not swapped during an
  // operation.
  if(tprogBytes==null || busy)return;
  // The image is cleared first, so any refusal or exception below leaves no plan.
  image=null; tprogError=null;
  TprogProfile profile=TprogProfiles.ByName(SelectedEcmType);
  if(profile!=null) {
   // Profiles routed through RenriMex are refused here even when writable. They are programmed only
   // from recognized files.
   if(profile.Route=="renrimex") tprogError="Classic programs "+profile.Name+" only from a file RenriMex recognizes (content + SID checksum). This file is not recognized.";
   else if(!profile.Writable) tprogError="Classic cannot program "+profile.Name+" yet.";
   else {
    // The ATA choice passed to the builder comes from the currently selected protocol.
    bool ata=TprogSpeed.IsAta((string)protocol.SelectedItem);
    try {
     FlashImage built=TprogImage.Create(Path.GetFullPath(tprogPath), tprogZip!=null?tprogZip.EntryName:null, tprogBytes, profile, ata, recognition);
     // Profile 15 is quarantined unless its checksum SID blocks validate.
     if(profile.Id==15) {
      // Profile 15 fails when any SID blocks are found and not all of them pass. When no blocks
      // are found, it passes without adding evidence.
      ChecksumReport rep=SidChecksum.Verify(tprogBytes);
      if(rep.Count>0 && !rep.AllOk) throw new InvalidDataException("CHECKSUM SAI — "+rep.Summary+". Sửa checksum rồi chọn lại file. Không lập phiên.");
      if(rep.Count>0) built.Recognition.Evidence.Add("Checksum SID: "+rep.Summary+".");
     }
     // ZIP-bound target: the operator never points TProg at a remembered unsigned path.
     if(tprogZip!=null) built.BindZip(tprogZip);
     image=built;
    } catch(InvalidDataException error) { tprogError=error.Message; }
   }
  }
  // With announce false, the log stays silent only when there is neither a plan nor an error, for
  // example when no profile matches the selection.
  if(announce || image!=null || tprogError!=null) {
   if(image!=null) {
    Append("TProg plan: "+image.Module.Name+" over "+ConnectionLabel((string)protocol.SelectedItem)+" · "+FlashImage.AreaLabel(image.AreaNames)+" · "+image.TotalBytes.ToString("N0")+" byte.");
    // Each area logs its segment count and total, e.g. segments of 0x4000 and 0x2000 bytes log
    // "24,576 byte".
    foreach(PlannedArea area in image.Areas) Append("  "+area.Definition.Name+": "+area.Segments.Length+" segments, "+area.Segments.Sum(s=>s.Length).ToString("N0")+" byte");
    foreach(string item in image.Recognition.Evidence) Append("  "+item);
    foreach(string item in image.Recognition.Warnings) Append("  ⚠ "+item);
   } else if(tprogError!=null)Append("No TProg plan: "+tprogError);
  }
  state.Text=image!=null?("TProg plan ready for "+image.Module.Name+" ("+ConnectionLabel((string)protocol.SelectedItem)+"). New route — not yet tested on a real ECM. Read ECM, then confirm.")
    :(tprogError ?? "No RenriMex content plan. Select the ECM type from the ECM label (ECM / module): Classic builds the TProg 4.11 plan for that type.");
  // After the plan changes, the target is invalidated and the area boxes and ready caption are
  // resynced to the new image.
  InvalidateTarget(); SyncAreaBoxes(); UpdateReadyText();
 }
 /// <summary>
 /// Any other value, including null, falls back to the "CAN (J1939)" label.
 /// </summary>
 internal static string ConnectionLabel(string proto) { return proto=="J1708"?"ATA (J1708)":proto=="ATAHS"?"ATAHS (J1708 high speed)":proto=="J1939:Baud=1000"?"CAN 1M (J1939)":"CAN (J1939)"; }

 // Classic never writes a known ECM with the wrong type/file pairing. TProg alignment is
 // already validated at identification; this also pins ECM/file/connection coherence.
 internal string EcmTypeBlock() {
  // Checks run in order: route, plan, file type, type match, connection kind, speed, then the
  // identified ECM; the first failing check's text is returned.
  string selected = SelectedEcmType;
  if(selected != null && !SelectedEcmTypeHasRoute)return "Classic cannot program ECM type "+selected+" yet.";
  // Without a plan, tprogError is reported only when both source bytes and a type exist; otherwise
  // nothing blocks yet.
  if(image == null) return tprogBytes != null && selected != null ? tprogError : null;
  string fileType=EcmTypeOf(image.Module.Name);
  if(fileType==null)return "Classic has no programming route for module "+image.Module.Name+".";
  if(selected == null)return "Select the ECM type from the label on the ECM (ECM / module) before programming.";
  if(selected != fileType)return "ECM type "+selected+" does not match the file ("+fileType+", "+image.Module.Name+"). Writing the wrong ECM type can brick the ECM.";
  string proto=(string)protocol.SelectedItem;
  bool protoAta=TprogSpeed.IsAta(proto);
  // A plan built for ATA while CAN is now selected, or the reverse, is stale and must be rebuilt.
  if(image.Module.Tprog!=null && protoAta!=image.TprogAta)return "Connection changed after the plan was built — select the ECM type again to rebuild the plan.";
  if(image.Module.Tprog==null && protoAta)return selected+" programs over CAN (J1939) in Classic — select a J1939 connection.";
  // The offered rate is blocked when the adapter or profile cannot supply it.
  string speedBlock=TprogSpeed.Block(proto,(adapter.SelectedItem as VehicleAdapter)?.Api,image.Module.Tprog);
  if(speedBlock!=null)return speedBlock;
  string fromEcm=target==null?null:EcmTypeOf(target.Module);
  // An identified ECM whose module maps to no type (null) does not block here; only a known,
  // different type does.
  if(fromEcm!=null && fromEcm!=selected)return "The ECM on the truck reports "+fromEcm+" ("+target.Module+"), not "+selected+". Programming blocked.";
  return null;
 }

 void InspectClassicFile(string path, byte[] payload) {
  try {
   // When no payload is passed, the raw bytes are read from path. The source path is stored as a
   // full path.
   if(payload==null)payload=MaxxFileInspection.ReadRaw(path); mxCheckedSource=Path.GetFullPath(path);
   // A private clone is kept, so later changes to the caller's array do not alter the bytes later
   // written by the correction.
   mxCheckedPayload=(byte[])payload.Clone(); mxContainerHash=MaxxFileInspection.HashFile(path);
   mxFileInspection=MaxxFileInspection.Analyze(payload);
   Append("File check: "+(mxFileInspection.Module??"module not identified")+" | checksum "+mxFileInspection.Status+" | "+mxFileInspection.Reason);
  } catch(Exception exception) { mxFileInspection=null; mxCheckedPayload=null; Append("File check unavailable: "+exception.Message); }
 }

 void RefreshClassicPlan() {
  // Clears the inspection state once recognition is gone; it does nothing otherwise.
  if(recognition==null) { mxFileInspection=null; mxCheckedPayload=null; }
 }

 void OfferClassicCorrection(bool manual) {
  // The correction is offered only when idle, with an inspection that allows correction and a
  // checked payload.
  if(busy || mxFileInspection==null || !mxFileInspection.CanCorrect || mxCheckedPayload==null)return;
  // The key pairs the source path with the payload hash. An automatic offer is skipped when that
  // key matches the previous offer, while a manual request always shows the dialog.
  string offer=mxCheckedSource+"|"+MaxxFileInspection.Hash(mxCheckedPayload); if(!manual && mxOffered==offer)return; mxOffered=offer;
  // Button2 makes No the default answer.
  DialogResult answer=MessageBox.Show(DialogOwner(),"The supported SID checksum blocks do not match.\r\n\r\nCreate a newly verified copy? The original stays unchanged. The new file is loaded next; identify the ECM again before programming.","Correct MaxxForce checksum?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
  if(answer!=DialogResult.Yes)return;
  using(SaveFileDialog save=new SaveFileDialog {
   Title="Save a NEW checksum-corrected copy",Filter=mxCheckedSource.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)?"Protected ZIP|*.zip":"Calibration BIN|*.bin",
   FileName=Path.GetFileNameWithoutExtension(mxCheckedSource)+"_CS"+(mxCheckedSource.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)?".zip":".bin"),OverwritePrompt=false}) {
   if(save.ShowDialog(DialogOwner())!=DialogResult.OK)return;
   // The temporary name uses a GUID, and FileMode.CreateNew fails rather than overwrite an
   // existing file.
   string candidate=Path.Combine(root,"checksum-"+Guid.NewGuid().ToString("N")+".tmp");
   try {
    Directory.CreateDirectory(root);
    // Flush(true) pushes the bytes through to disk before SaveCopy reads the candidate.
    using(FileStream stream=new FileStream(candidate,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ stream.Write(mxCheckedPayload,0,mxCheckedPayload.Length); stream.Flush(true); }
    // SaveCopy receives both the payload hash and the container hash taken at inspection.
    MaxxChecksumExport.SaveCopy(mxCheckedSource,candidate,zipPassword.Text,save.FileName,MaxxFileInspection.Hash(mxCheckedPayload),mxContainerHash);
    Append("Checksum: new copy saved and independently verified; original preserved — "+Path.GetFileName(save.FileName));
    // On success the new copy is loaded; any exception is shown as a warning and nothing is
    // loaded.
    LoadFile(save.FileName); state.Text="CHECKSUM COPY LOADED — identify the ECM again before programming."; } catch(Exception exception) { MessageBox.Show(DialogOwner(),exception.Message,"Checksum copy",MessageBoxButtons.OK,MessageBoxIcon.Warning); } finally {
    // The temporary file is deleted whether the save succeeded or failed.
    if(File.Exists(candidate))File.Delete(candidate);
   }
  }
 }

 // The three separated files RenriMex emits: Engine.pta (CAN protective),
 // Engine.str (ATA strategy), Engine.cal (ATA calibration). Names are RenriMex's, for
 // parity.
 static string ParseBase(FlashImage img) { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(img.SourcePath))??"",Path.GetFileNameWithoutExtension(img.ArchiveSha256!=null?img.InputName:img.SourcePath)); }
 /// <summary>
 /// Parse is refused without an image and for UDS Tprog profiles; a non-Tprog image is allowed.
 /// </summary>
 static bool ParseAllowed(FlashImage img) { return img!=null && (img.Module.Tprog==null || !img.Module.Tprog.Uds); }
 // Returns {PTA,STR,CAL} list arrays, CRC-fixed when the profile quotes a basis.
 static int[][][] ParseLists(FlashImage img, out byte[] fixedBin, out byte[] raw, out string crcNote) {
  // All out values start as null and stay null on the non-Tprog path.
  fixedBin=null; raw=null; crcNote=null;
  TprogProfile p=img.Module.Tprog;
  if(p!=null) {
   // Only a plain file is reread. Its hash must still equal the one recorded at selection,
   // otherwise nothing is written.
   byte[] source=img.ArchiveSha256==null?File.ReadAllBytes(Path.GetFullPath(img.SourcePath)):null;
   if(source!=null && EnginePackage.Hash(source)!=img.FileSHA256)throw new InvalidDataException("File đã đổi sau khi chọn; Parse không ghi gì. Chọn lại file.");
   // An archived source has no disk bytes to list or overwrite, so it is refused.
   if(source==null)throw new InvalidDataException("Parse cần file BIN trên đĩa; file trong ZIP không ghi danh sách / ghi đè (TProg không mở ZIP).");
   byte[] bin=(byte[])source.Clone();
   // The CRC is fixed on a clone. raw and fixedBin are returned only when the profile has a
   // nonzero CrcT or CrcS, leaving the source array unchanged.
   crcNote=TprogImage.FixCrc(bin,p); if(p.CrcT!=0 || p.CrcS!=0){raw=source; fixedBin=bin;}
   return TprogImage.ParseLists(bin,p,img.TprogAta);
  }
  // For non-Tprog images, each list comes from the planned area of that name as {start, length}
  // pairs; a missing area gives an empty array.
  Func<string,int[][]> list=delegate(string n) {
   PlannedArea a=img.Areas.FirstOrDefault(x=>x.Definition.Name==n);
   return a==null?new int[0][]:a.Segments.Select(s=>new int[]{s.Start,s.Length}).ToArray();
  };
  return new int[][][]{list("PROTECTIVE"),list("STRATEGY"),list("CALIBRATION")};
 }
 static string[] ParsePaths(FlashImage img,int[][][] lists) {
  string source=Path.GetFullPath(img.SourcePath), baseName=ParseBase(img);
  // Only non-empty lists produce a path, with index 0, 1 and 2 taking ParseExt's matching
  // extension. For example, with only the STR list present, one path is returned.
  string[] written=Enumerable.Range(0,3).Where(i=>lists[i].Length>0).Select(i=>Path.GetFullPath(baseName+ParseExt[i])).ToArray();
  // The comparison ignores case, so a source differing only in letter case still counts as a
  // conflict; the check runs before any file is written.
  foreach(string destination in written) if(string.Equals(source,destination,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Parse output conflicts with the input file: "+Path.GetFileName(destination)+". Copy the input to a .bin file and select it again, or turn Parse off. No Parse files were written.");
  return written;
 }
}
}
