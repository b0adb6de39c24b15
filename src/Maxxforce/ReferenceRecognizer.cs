/*
 * Identifies an engine-control file from its bytes by combining two independent checks: a SHA-256
 * lookup against an embedded reference catalog, and a structural parse of one memory-image family
 * found by an internal marker string. The catalog is deserialized once, when the class is first
 * used, and indexed by hash. Recognize merges both outcomes into one result. The structural check
 * takes precedence for the result code and module fields, while a hash match adds sample names,
 * origin and evidence. ModuleList reports the same catalog as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using MelviRo.Maxxforce.Renrimex;
namespace MelviRo.Maxxforce
{
    internal static class ReferenceRecognizer
    {
        /// <summary>
        /// Field initializers run in textual order, so Catalog is loaded before ByHash groups its
        /// samples. Samples sharing a hash are kept together so every matching name can be
        /// reported.
        /// </summary>
        internal static readonly ReferenceCatalog Catalog = Load(); static readonly Dictionary<string, ReferenceSample[]> ByHash = Catalog.Samples.GroupBy(s=>s.SHA256).ToDictionary(g=>g.Key,g=>g.ToArray());
        /// <summary>
        /// A missing resource throws here, inside the static initializer, so every later use of the
        /// class fails. MaxJsonLength raises the serializer's input limit to 8,000,000 characters.
        /// </summary>
        static ReferenceCatalog Load(){using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Maxxforce.ReferenceCatalog")??throw new InvalidDataException("Thiếu bảng module V4.11."))using(var r=new StreamReader(s,Encoding.UTF8))return new JavaScriptSerializer{MaxJsonLength=8000000}.Deserialize<ReferenceCatalog>(r.ReadToEnd());}
        /// <summary>
        /// Builds a new instance on each call, so callers can mutate and append to it freely.
        /// </summary>
        static RecognitionResult Empty(){return new RecognitionResult{RuleVersion=Catalog.Version,Code="reference-unresolved",Message="Chưa xác định đủ bố cục file.",FileKind="Chưa xác định",FileOrigin="Chưa xác nhận nguồn file.",ParameterInfo="Chưa xác định nội dung parameters; app chưa có backup/restore parameters."};}
        internal static RecognitionResult Recognize(byte[] bytes)
        {
            // Returns null only when there is neither a hash match nor a structural result.
            string sha=EnginePackage.Hash(bytes); ReferenceSample[] exact; ByHash.TryGetValue(sha,out exact); var bosch=Bosch(bytes); if(bosch==null&&exact==null)return null;
            var result=bosch??Empty();
            if(exact!=null)
            {
                // The first sample in the group supplies the module and origin fields; the other
                // samples contribute only their names.
                var s=exact[0]; result.MatchedSampleNames=exact.Select(x=>x.Name).Distinct().ToArray(); result.Evidence.Add("SHA-256 trùng mẫu khảo sát: "+String.Join(", ",result.MatchedSampleNames));
                // Sample data fills the identity fields only when the structural parse produced
                // nothing, so a structural result is never overwritten.
                if(bosch==null){result.Code="reference-exact-sample";result.ReferenceModule=s.ReferenceModule;result.RenrimexModule=s.Module;result.EngineApplication=s.Application;result.CalibrationCode=s.Code;result.FileKind=s.Format;result.Message="Trùng mẫu nghiên cứu V4.11 / RenriMex. Mức kết luận gốc: "+s.Status+".";if(s.Evidence!=null)result.Evidence.AddRange(s.Evidence);if(s.Warnings!=null)result.Warnings.AddRange(s.Warnings);if(s.Status=="candidate-layout")result.Warnings.Add("Module mới ở mức ứng viên theo bố cục; chưa xác định chắc chắn.");}
                result.FileOrigin=s.Origin;
                // The backup confirmation is tied to this exact hash, so any changed byte loses
                // it.
                if(s.UserConfirmedBackup)
                {
                    result.UserConfirmedBackup=true;
                    result.FileKind="Backup ECM 4 MiB — người dùng xác nhận";
                    result.ParameterInfo="Bạn xác nhận MT full flash file này làm parameters đổi theo file. App hiện tại chưa triển khai ghi EDC17 hoặc restore parameters.";
                    result.Evidence.Add("Xác nhận của người dùng gắn với đúng SHA-256; không phải kiểm chứng phần cứng của bản app này.");
                }
            }
            // Never let product/label knowledge become a recognized-write state in this app version.
            result.Warnings.Add("Nhận dạng / nhãn module V4.11 không xác nhận khả năng flash. Nhánh ghi cho file này chưa có trong app.");
            return result;
        }
 
        /// <summary>
        /// All returns false for an empty or out-of-range span, so "all zero" or "all FF" can never
        /// hold vacuously. U32 reads in the machine's byte order.
        /// </summary>
        static uint U32(byte[] b,int o){return BitConverter.ToUInt32(b,o);} static bool Marker(byte[] b,int o,string hex){return NavCatalog.HexAt(b,o,hex);} static bool All(byte[] b,int a,int e,byte value){if(a<0||e>b.Length||a>=e)return false;for(int i=a;i<e;i++)if(b[i]!=value)return false;return true;}
        /// <summary>
        /// A block is accepted only if several checks pass: the flag at h, a fixed marker at h+64,
        /// and a trailer marker in its last four bytes. The field at h+12 must also point at those
        /// last four bytes in a base-0x80000000 space. For example, h=0x20000 and n=0x1E0000
        /// require 0x801FFFFC, which gives addr=0x20000=h. A mirror block must resolve to 0x210000
        /// instead of its own offset.
        /// </summary>
        static RecognizedBlock ReadBlock(byte[] b,int h,uint flag,string label,bool mirror=false){if(h<0||h+80>b.Length||!Marker(b,h+64,"FECADEFAFEAFFECA")||U32(b,h)!=flag)return null;long n=U32(b,h+4),addr=U32(b,h+12)+4L-n-2147483648L;if(n<80|n>b.Length||addr<0||addr+n>b.Length||h+n>b.Length||addr!=(mirror?0x210000:h)||!Marker(b,(int)(h+n-4),"EFBEADDE"))return null;uint link=U32(b,h+8);if(link!=0&&(link<0x80000000L||link>=0x80000000L+b.Length))return null;return new RecognizedBlock{Offset=h,Bytes=(int)n,Kind=label,Mirror=mirror};}
        static RecognitionResult Bosch(byte[] b)
        {
            // Code page 28591 maps each byte to exactly one char, so string offsets equal byte
            // offsets for the later Substring call.
            string text=Encoding.GetEncoding(28591).GetString(b);if(!text.Contains("EDC17CV42"))return null;var r=Empty();r.RenrimexModule="EDC17";r.HardwareFamily="Bosch EDC17CV42";r.Evidence.Add("Có chuỗi EDC17CV42 bên trong file; không suy từ tên file.");
            if(text.Contains("EDC17CV82")){r.Code="reference-family-conflict";r.Message="Có cả CV42 và CV82; chưa xác định họ.";r.HardwareFamily=null;return r;}
            if(b.Length!=0x300000&&b.Length!=0x400000){r.Message="Có dấu EDC17CV42, nhưng chưa có bộ phân tích khối cho kích thước này.";return null;}
            // The four main blocks must chain: the first ends by 0x14000, the program ends exactly
            // at 0x200000, parameters end by 0x220000, and calibration ends exactly at 0x300000. A
            // 4 MiB image must therefore also follow this 3 MiB layout.
            var blocks=new List<RecognizedBlock>(); var mainBlocks=new[]{ReadBlock(b,0x4000,0x30,"Khối đầu"),ReadBlock(b,0x20000,0x40,"Chương trình"),ReadBlock(b,0x210000,0x60,"Parameters / EOL"),ReadBlock(b,0x220000,0x70,"Calibration")}; if(mainBlocks.Any(x=>x==null)||mainBlocks[0].Offset+mainBlocks[0].Bytes>0x14000||mainBlocks[1].Offset+mainBlocks[1].Bytes!=0x200000||mainBlocks[2].Offset+mainBlocks[2].Bytes>0x220000||mainBlocks[3].Offset+mainBlocks[3].Bytes!=0x300000){r.Code="reference-layout-conflict";r.Message="Có EDC17CV42 nhưng chuỗi khối không khớp ảnh 3/4 MiB đã khảo sát.";return r;}
            // Missing optional blocks are simply skipped, and the sort keeps the reported blocks
            // in file order.
            blocks.AddRange(mainBlocks); var optional=new[]{ReadBlock(b,0x14000,0x800020,"Bootloader"),ReadBlock(b,0x18000,0x10,"Boot / EOL"),ReadBlock(b,0x200000,0x60,"Bản sao parameters",true)}; foreach(var x in optional)if(x!=null)blocks.Add(x);r.MemoryBlocks=blocks.OrderBy(x=>x.Offset).ToArray();r.Code="edc17-structure-match";r.Message="Bosch EDC17CV42 — đã đọc cấu trúc khối; chỉ nhận dạng trong bản này.";r.FileKind=b.Length==0x300000?"Ảnh nhớ 3 MiB; cần nguồn để xác nhận NAV":"Ảnh nhớ 4 MiB; cần nguồn để xác nhận backup ECM";r.ReferenceModule=b.Length==0x300000?"EDC17-3.5.x (đối chiếu bố cục NAV)":"EDC17 / EDC17-3.5.x — chưa xác định nhánh 4.11 cho backup 4 MiB";r.Evidence.Add("Bốn khối chính có địa chỉ, kích thước và dấu đầu/đuôi hợp lệ. Không kiểm tra checksum.");r.ParameterInfo="Có khối parameters 0x210000"+(blocks.Any(x=>x.Mirror)?" và bản sao 0x200000.":"; chưa thấy bản sao 0x200000.")+" Nội dung này không chứng minh đã lưu toàn bộ tham số riêng của xe.";
            // The tail beyond 0x300000 is only described; mixed content is reported but does not
            // reject the file.
            if(b.Length==0x400000){string tail=All(b,0x300000,b.Length,0)?"toàn 00":All(b,0x300000,b.Length,0xFF)?"toàn FF":"có dữ liệu khác 00/FF đồng nhất";r.Evidence.Add("Đuôi 0x300000–0x3FFFFF: "+tail+". App giữ nguyên file, không cắt đuôi hoặc đổi byte đệm.");}
            else if(All(b,0x14000,0x20000,0xFF)&&All(b,0x200000,0x210000,0xFF))r.Evidence.Add("Vùng boot 0x14000–0x1FFFF và bản sao parameters 0x200000–0x20FFFF toàn FF, giống bố cục NAV khảo sát.");
            // The scanned range 0x220000 plus 0xE0000 ends at 0x300000, so it fits both image
            // sizes. A token must be exactly eight uppercase letters or digits with no such
            // neighbour. Each token keeps only the first catalog rule whose pattern matches, and
            // only if that rule's engine is in the fixed list.
            var ids=Regex.Matches(text.Substring(0x220000,0xE0000),@"(?<![A-Z0-9])[A-Z0-9]{8}(?![A-Z0-9])").Cast<Match>().Select(m=>m.Value).Distinct().Select(id=>new{Id=id,Rule=Catalog.NameRules.FirstOrDefault(n=>Regex.IsMatch(id,n.Pattern))}).Where(x=>x.Rule!=null&&new[]{"i783","i770","b764","b716","b718","b745"}.Contains(x.Rule.Engine)).ToArray();
            // Zero or several distinct candidates both yield a warning rather than a guess.
            if(ids.Length==1){r.CalibrationCode=ids[0].Id;r.EngineApplication=ids[0].Rule.Description;r.Evidence.Add("Software ID trong calibration: "+r.CalibrationCode+"; quy tắc RenriMex: "+ids[0].Rule.Pattern+".");}else r.Warnings.Add("Không tìm được một Software ID duy nhất trong calibration; không lấy tên file thay thế.");
            return r;
        }
        /// <summary>
        /// Each module name gets a sample count from the catalog, plus a write-route line chosen by
        /// exact name comparison. Any unlisted name falls to the default text. Lines are joined
        /// with CRLF.
        /// </summary>
        internal static string ModuleList(){var lines=new List<string>{"MODULE V4.11 — BẢNG THAM CHIẾU","Nhận dạng file và hỗ trợ ghi là hai trạng thái riêng.",""};foreach(var name in EnginePackage.ModuleNames()){int c=Catalog.Samples.Count(s=>s.ReferenceModule==name);string writeRoute=name=="ECM-32"?"Có nhánh thử S4I6/S4I60, chỉ khi file đạt kiểm tra":name=="NS9 (I367)"?"Có nhánh thử S4I61, chỉ khi file đạt kiểm tra":name=="EDC7"?"Có nhánh RenriMex thử PA/STR/CAL + parameter; 18 mã đã khảo sát, cùng mã ECM/file":"Chưa có nhánh ghi trong app";lines.Add(name+"  |  "+(c>0?c.ToString()+" mẫu tham chiếu":"chưa có mẫu được gán riêng")+"\r\n    "+writeRoute);}lines.Add("\r\nCác nhãn ứng viên / chưa phân giải vẫn được giữ nguyên trong kết quả. Không chọn module bằng tay để ép ghi.");return String.Join("\r\n",lines);}
    }
}
