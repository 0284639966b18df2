/*
 * Exports PNG preview images of downloaded family files, one image for each product and each
 * combination of view angle, display style and detail level. Begin resets the counters and builds
 * the combinations. After that, each Execute call advances the run by exactly one step: it starts
 * a background download, polls that download, opens and prepares a temporary family copy
 * (Prepare), or exports one image (Export). The fields family, view, bounds, work, productOutput
 * and imageSignature carry state from Prepare to Export and CloseFamily. A per-run log and
 * signature files under ".preview-state" record results, so a resumed run can skip images that are
 * already done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Models;
using System.Net.Http;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    internal class PreviewHandler : IExternalEventHandler
    {
        /// <summary>
        /// Cancel is checked only at the start of Execute, so a cancel takes effect on the next
        /// step. Running goes false once the run ends, and after that Execute does nothing.
        /// </summary>
        internal bool Running, Cancel; internal Action<string> Progress; internal Action Finished;
        private List<PreviewProduct> products;
        /// <summary>
        /// Each tuple holds an angle, a style and a detail level, in that order; Export reads them
        /// as Item1, Item2 and Item3.
        /// </summary>
        private List<Tuple<string,string,string>> combinations;
        private string root, log, work, productOutput, imageSignature;
        /// <summary>
        /// index points at the current product and imageIndex at its next combination. success,
        /// failed and skipped count images, not products.
        /// </summary>
        private int index, imageIndex, pixels, success, failed, skipped;
        private bool resume;
        /// <summary>
        /// download is the pending background task that yields the local RFA path. It is null
        /// whenever no download is outstanding.
        /// </summary>
        private Task<string> download;
        private CancellationTokenSource downloadCancellation;
        /// <summary>
        /// A non-null family means the current product is open and prepared, so the next Execute
        /// call exports an image instead of downloading.
        /// </summary>
        private Document family; private View3D view; private BoundingBoxXYZ bounds;

        public string GetName() { return "VELVEREN product preview test"; }
        internal void Begin(List<PreviewProduct> products, string[] styles, string[] details, string[] angles, int pixels, string output, bool resume)
        {
            // The log name carries the time down to milliseconds, so two runs started in the same
            // second still get separate logs.
            root=Path.GetFullPath(output); Directory.CreateDirectory(root); log=Path.Combine(root,"preview-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".log");
            File.WriteAllText(log,"Product previews: database API / FileUrl downloads; family documents; catalog type; default parameters; Preview Visibility ON.\r\n");
            // Angle is the outer loop, then style, then detail. For example, 2 angles, 3 styles
            // and 2 details give 12 tuples, starting (a1,s1,d1) then (a1,s1,d2).
            this.products=products; this.pixels=pixels; this.resume=resume; combinations=angles.SelectMany(a=>styles,(a,s)=>new{a,s}).SelectMany(a=>details,(a,d)=>Tuple.Create(a.a,a.s,d)).ToList();
            // The previous token source is disposed and replaced, and every product's Path is
            // cleared, so nothing from an earlier run is reused.
            index=imageIndex=success=failed=skipped=0; Cancel=false; Running=true; download=null; if(downloadCancellation!=null){downloadCancellation.Dispose();} downloadCancellation=new CancellationTokenSource(); foreach(PreviewProduct item in products){item.Path=null;}
        }

        public void Execute(UIApplication app)
        {
            if(!Running) return; PreviewProduct p;
            try
            {
                // At the end or on cancel, any running download is cancelled, but Finish waits
                // until that task has completed. A faulted download is logged once before the
                // summary.
                if(Cancel||index>=products.Count){downloadCancellation.Cancel(); if(download!=null&&!download.IsCompleted) return; // Do not close while a download is still active.
                    if(download!=null&&download.IsFaulted)Write("DOWNLOAD CANCELLED/FAILED "+download.Exception); download=null; Finish(); return;}
                p=products[index];
                if(family==null)
                {
                    // On the first call for a product, Execute only starts the download and
                    // returns. Later calls poll it until it completes.
                    if(download==null){Progress?.Invoke("Downloading product "+p.Product.Id+" | "+p.Product.ProductName); download=Task.Run(()=>DownloadFamilyAsync(p.Product,root,downloadCancellation.Token));return;}
                    // GetResult rethrows a failed download's exception. The outer catch then
                    // counts it as a failed product.
                    if(!download.IsCompleted)return; p.Path=download.GetAwaiter().GetResult();download=null;Prepare(app,p);
                }
                else
                {
                    // The image name combines the product name, angle, style, detail and pixel
                    // size. Its signature file is keyed by a hash of that full path.
                    Tuple<string,string,string> c=combinations[imageIndex]; string pic=Path.Combine(productOutput,Safe(p.Product.ProductName)+"_"+c.Item1+"_"+c.Item2+"_"+c.Item3+"_"+pixels+"px.png"); string sig=SignaturePath(pic);
                    // An image is skipped only when resuming, its PNG decodes and its stored
                    // signature matches. A different RFA hash, type or pixel size therefore forces
                    // a new export. Otherwise the old signature is deleted before exporting and
                    // written back only after success, so a failed export never leaves a matching
                    // signature.
                    if(resume&&ValidPng(pic)&&File.Exists(sig)&&File.ReadAllText(sig)==imageSignature){skipped++;Write("SKIP "+pic);}
                    else try{if(File.Exists(sig))File.Delete(sig);Export(c,pic);Directory.CreateDirectory(Path.GetDirectoryName(sig));File.WriteAllText(sig,imageSignature);success++;Write("OK "+pic);}catch(Exception e){failed++;Write("IMAGE FAILED id="+p.Product.Id+" "+c+" "+e);}
                    imageIndex++; Progress?.Invoke((index+1)+"/"+products.Count+" products | "+imageIndex+"/"+combinations.Count+" images | "+success+" exported, "+skipped+" skipped, "+failed+" failed");
                    // After the last combination the family is closed. The next call then finds
                    // family null and starts the next product's download.
                    if(imageIndex==combinations.Count){CloseFamily();index++;imageIndex=0;}
                }
            }
            catch(Exception e)
            {
                download=null;
                // Every combination not yet exported for this product counts as failed. For
                // example, if Prepare throws with 12 combinations and imageIndex 0, failed grows
                // by 12.
                failed+=combinations.Count-imageIndex;Write("PRODUCT FAILED id="+(index<products.Count?products[index].Product.Id.ToString():"cleanup")+" "+e);
                // If closing the family also fails, Cancel is set so that no further families are
                // opened.
                try{CloseFamily();}catch(Exception cleanup){Write("CLOSE FAILED "+cleanup);Cancel=true;}index++;imageIndex=0;Progress?.Invoke("Product skipped: "+e.Message);
                // When this was the last product, or the run is cancelled, the run ends here.
                // Otherwise the next Execute call moves on to the following product.
                if(Cancel||index>=products.Count){Running=false;Finished?.Invoke();}
            }
        }

        private void Prepare(UIApplication app,PreviewProduct p)
        {
            // Works on a copy of the RFA in a unique temporary folder. The signature joins the
            // first 12 hex digits of the copy's SHA-256 with the type name, the pixel size and a
            // fixed suffix. Output folders pad the id to three digits, so id 7 becomes
            // "007_Name/Pictures".
            if(p.Path==null||!File.Exists(p.Path))throw new FileNotFoundException("Local RFA is missing for product "+p.Product.Id); work=Path.Combine(Path.GetTempPath(),"VELVEREN-Preview-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work); string copy=Path.Combine(work,Path.GetFileName(p.Path)),hash; File.Copy(p.Path,copy); using(var sha=System.Security.Cryptography.SHA256.Create()){using(FileStream fs=File.OpenRead(copy)){hash=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").Substring(0,12);}}imageSignature=hash+"|"+p.Product.ProductSymbolName+"|"+pixels+"|visibility-on-connectors-element-temporary-hide-v4"; productOutput=Path.Combine(root,p.Product.Id.ToString("D3")+"_"+Safe(p.Product.ProductName),"Pictures");Directory.CreateDirectory(productOutput);
            family=app.Application.OpenDocumentFile(copy); if(!family.IsFamilyDocument)throw new InvalidOperationException("The source is not a family document.");
            using(Transaction t=new Transaction(family,"Prepare product preview"))
            {
                // The catalog type is matched by name, ignoring case. If nothing matches but the
                // family has exactly one type, that type is used and the fallback is logged.
                // Otherwise the error lists every available type.
                t.Start(); List<FamilyType> catalog=family.FamilyManager.Types.Cast<FamilyType>().ToList();FamilyType ft=catalog.FirstOrDefault(x=>string.Equals(x.Name,p.Product.ProductSymbolName,StringComparison.OrdinalIgnoreCase)); if(ft==null&&catalog.Count==1){ft=catalog[0];Write("TYPE FALLBACK id="+p.Product.Id+" catalog=["+p.Product.ProductSymbolName+"] only-family-type=["+ft.Name+"]");}if(ft==null)throw new InvalidOperationException("Catalog type not found: "+p.Product.ProductSymbolName+"; available types: "+string.Join(" | ",catalog.Select(x=>"["+x.Name+"]"))); family.FamilyManager.CurrentType=ft;
                // Reuses the first orthographic 3D view that is not a template. An isometric view
                // is created only when no such view exists.
                view=new FilteredElementCollector(family).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v=>!v.IsTemplate&&!v.IsPerspective);
                if(view==null)
                {
                    ViewFamilyType type=new FilteredElementCollector(family).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(v=>v.ViewFamily==ViewFamily.ThreeDimensional);
                    if(type==null)throw new InvalidOperationException("This family has no 3D view (annotation/detail family).");
                    view=View3D.CreateIsometric(family,type.Id);
                }
                // The view template is cleared first so the view's own settings can be changed.
                // Regeneration has to come before the bounding boxes are read.
                view.ViewTemplateId=ElementId.InvalidElementId; view.DetailLevel=ViewDetailLevel.Fine; EnablePreviewVisibility(); HideConnectors(); family.Regenerate();
                List<XYZ> points=new List<XYZ>();
                // Only the listed model element kinds count toward the bounds. Each box's corners
                // are taken through the box transform into model coordinates.
                foreach(Element o in new FilteredElementCollector(family).WhereElementIsNotElementType())
                    if(o is GenericForm||o is FamilyInstance||o is FreeFormElement||o is DirectShape)
                    {BoundingBoxXYZ b=o.get_BoundingBox(null);if(b!=null)points.AddRange(Corners(b));}
                if(points.Count==0)throw new InvalidOperationException("No 3D model geometry found.");
                // The result is the axis-aligned box around every collected corner, and Export
                // frames each image on it.
                bounds=new BoundingBoxXYZ{Min=new XYZ(points.Min(v=>v.X),points.Min(v=>v.Y),points.Min(v=>v.Z)),Max=new XYZ(points.Max(v=>v.X),points.Max(v=>v.Y),points.Max(v=>v.Z))};
                // Hides every annotation category that the view allows to be hidden, so only model
                // geometry is rendered.
                foreach(Category c in family.Settings.Categories) if(c.CategoryType==CategoryType.Annotation && view.CanCategoryBeHidden(c.Id))view.SetCategoryHidden(c.Id,true);
                view.IsSectionBoxActive=false;view.CropBoxVisible=false;family.Regenerate();
                if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Preview setup transaction did not commit.");
            }
            Write("OPEN id="+p.Product.Id+" type="+p.Product.ProductSymbolName+" source="+p.Path);
        }

        private void Export(Tuple<string,string,string> c,string target)
        {
            using(Transaction t=new Transaction(family,"Configure preview image"))
            {
                // The detail level is parsed by enum name, so an unknown name throws. That
                // exception is caught in Execute as a failure of this image only.
                t.Start();view.DetailLevel=(ViewDetailLevel)Enum.Parse(typeof(ViewDetailLevel),c.Item3);
                EnablePreviewVisibility();
                // Any style string not listed here, including a misspelled one, falls back to
                // Realistic.
                view.DisplayStyle=c.Item2=="Wireframe"?DisplayStyle.Wireframe:c.Item2=="HiddenLine"?DisplayStyle.HLR:c.Item2=="Shaded"?DisplayStyle.Shading:c.Item2=="ShadedWithEdges"?DisplayStyle.ShadingWithEdges:c.Item2=="ConsistentColors"?DisplayStyle.FlatColors:DisplayStyle.Realistic;
                // up is BasisZ unless the view direction is nearly vertical (|dot| > 0.99), in
                // which case it is BasisY. right is up with its component along dir removed. For
                // Front, dir (0,1,0) gives right Z; for Top, dir (0,0,-1) picks BasisY, so right
                // is Y.
                XYZ dir=Direction(c.Item1).Normalize(),up=Math.Abs(dir.DotProduct(XYZ.BasisZ))>.99?XYZ.BasisY:XYZ.BasisZ,right=(up-dir.Multiply(up.DotProduct(dir))).Normalize(),center=(bounds.Min+bounds.Max)/2;
                // right is passed as the view's up direction. The eye sits back from the center
                // along -dir at max(10, 3 × box diagonal): a diagonal of 2 gives 10, and a
                // diagonal of 5 gives 15.
                view.SetOrientation(new ViewOrientation3D(center-dir.Multiply(Math.Max(10,bounds.Min.DistanceTo(bounds.Max)*3)),right,dir));family.Regenerate();
                // The box corners are mapped into crop-box coordinates, so their X and Y give the
                // extent as seen on screen.
                BoundingBoxXYZ crop=view.CropBox;List<XYZ> local=Corners(bounds).Select(v=>crop.Transform.Inverse.OfPoint(v)).ToList();
                // The crop is a square centered on the projected box, with half-size 0.57 × the
                // larger extent and at least 0.1. Extents of 4 by 2 give r = 2.28, a 4.56-wide
                // square. Connectors are hidden again after the regeneration.
                double cx=(local.Min(v=>v.X)+local.Max(v=>v.X))/2,cy=(local.Min(v=>v.Y)+local.Max(v=>v.Y))/2,r=Math.Max(.1,Math.Max(local.Max(v=>v.X)-local.Min(v=>v.X),local.Max(v=>v.Y)-local.Min(v=>v.Y))*.57);crop.Min=new XYZ(cx-r,cy-r,crop.Min.Z);crop.Max=new XYZ(cx+r,cy+r,crop.Max.Z);view.CropBox=crop;view.CropBoxActive=true;view.CropBoxVisible=false;family.Regenerate();HideConnectors();
                if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Image settings did not commit.");
            }
            // This check runs after the commit, because what matters is the state the export
            // actually sees.
            if(view.TemporaryViewModes.PreviewFamilyVisibility!=PreviewFamilyVisibilityMode.On)throw new InvalidOperationException("Preview Visibility is not ON immediately before export.");
            VerifyConnectorsHidden();
            // A fresh folder per export means exactly one PNG is expected. Single throws if none
            // or several appear.
            string exportFolder=Path.Combine(work,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(exportFolder);
            using(ImageExportOptions o=new ImageExportOptions{ExportRange=ExportRange.SetOfViews,FilePath=Path.Combine(exportFolder,"preview"),HLRandWFViewsFileType=ImageFileType.PNG,ShadowViewsFileType=ImageFileType.PNG,ZoomType=ZoomFitType.FitToPage,PixelSize=pixels,FitDirection=FitDirectionType.Horizontal,ImageResolution=ImageResolution.DPI_150})
            {
                o.SetViewsAndSheets(new List<ElementId>{view.Id});family.ExportImage(o);
                string made=Directory.GetFiles(exportFolder,"*.png").Single();
                if (!ValidPng(made)) throw new InvalidOperationException("Export did not produce a readable PNG.");
                // Overwrites the target, since a non-resumed run replaces existing images.
                File.Copy(made,target,true);
            }
        }

        private void HideConnectors()
        {
            // Connectors are hidden only temporarily in this view, then checked and logged with
            // their ids. A family without connectors is left as it is.
            ICollection<ElementId> connectors=new FilteredElementCollector(family).OfClass(typeof(ConnectorElement)).ToElementIds();if(connectors.Count==0)return;
            view.HideElementsTemporary(connectors);family.Regenerate();VerifyConnectorsHidden();Write("CONNECTORS HIDDEN view="+view.Id+" count="+connectors.Count+" ids="+string.Join(",",connectors.Select(id=>id.ToString())));
        }

        private void VerifyConnectorsHidden()
        {
            ICollection<ElementId> connectors=new FilteredElementCollector(family).OfClass(typeof(ConnectorElement)).ToElementIds();
            if(connectors.Count==0)return;
            // Fails the export when temporary hide mode is off, or when any connector is still
            // visible in that mode.
            if(!view.IsTemporaryHideIsolateActive())throw new InvalidOperationException("Connector temporary hiding is not active; export stopped.");
            foreach(ElementId id in connectors)if(view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate,id))throw new InvalidOperationException("Connector is still visible; export stopped: "+id);
        }

        private void EnablePreviewVisibility()
        {
            TemporaryViewModes modes=view.TemporaryViewModes;
            // Throws when the view has no temporary modes, or when Preview Visibility On is not a
            // valid state for it. Callers invoke this inside an open transaction.
            if(modes==null||!modes.IsValidState(PreviewFamilyVisibilityMode.On))throw new InvalidOperationException("Preview Visibility On is unavailable for this family view; export stopped.");
            modes.PreviewFamilyVisibility=PreviewFamilyVisibilityMode.On;
            family.Regenerate();
            if(modes.PreviewFamilyVisibility!=PreviewFamilyVisibilityMode.On)throw new InvalidOperationException("Preview Visibility On could not be verified.");
        }

        /// <summary>
        /// Runs on a thread-pool task and touches only the network and the file system. It returns
        /// the full path of the chosen RFA inside the extracted folder.
        /// </summary>
        private static async Task<string> DownloadFamilyAsync(BusbarPluginProduct product,string root,CancellationToken token)
        {
            Uri direct;
            if(!Uri.TryCreate(product.FileUrl,UriKind.Absolute,out direct)||(direct.Scheme!="http"&&direct.Scheme!="https"))throw new InvalidOperationException("Missing or invalid FileUrl for product "+product.Id);
            // Each attempt gets its own folder, named by UTC time plus 8 GUID hex digits, so
            // repeated downloads never collide.
            string folder=Path.Combine(root,product.Id.ToString("D3")+"_"+Safe(product.ProductName),"Downloads",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,8));
            Directory.CreateDirectory(folder);
            string archive=Path.Combine(folder,"family.zip"),partial=archive+".partial";
            try
            {
                List<Uri> candidates=new List<Uri>{direct};
                // For the vendor host, and only when the URL ends in a .zip file name, a second
                // candidate with the same file name at a fixed path is tried after the given URL,
                // unless the two paths match.
                if(direct.Host.Equals("vendor.example",StringComparison.OrdinalIgnoreCase)||direct.Host.Equals("www.vendor.example",StringComparison.OrdinalIgnoreCase))
                {
                    string file=Path.GetFileName(Uri.UnescapeDataString(direct.AbsolutePath));
                    if(file.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))
                    {
                        Uri current=new Uri("https://vendor.example/busbar/structures/families/supportFamilies/"+Uri.EscapeDataString(file));
                        if(!string.Equals(direct.AbsolutePath,current.AbsolutePath,StringComparison.OrdinalIgnoreCase))candidates.Add(current);
                    }
                }
                List<string> attempts=new List<string>();Uri downloaded=null;
                // Only TLS 1.2 is allowed. Both the client and a per-candidate linked token limit
                // each attempt to three minutes.
                using(HttpClient client=new HttpClient(new HttpClientHandler{SslProtocols=System.Security.Authentication.SslProtocols.Tls12})){client.Timeout=TimeSpan.FromMinutes(3);
                    foreach(Uri candidate in candidates)
                    {
                        // A failed candidate deletes its partial file and rethrows only if the
                        // user cancelled. Otherwise it records the message and tries the next
                        // candidate, so a timeout counts as an ordinary failure.
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token)){timeout.CancelAfter(TimeSpan.FromMinutes(3));
                                // Streams the body into the .partial file in 80 KB chunks, so a
                                // large archive is never held in memory.
                                using(HttpResponseMessage response=await client.GetAsync(candidate,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false),output=File.Create(partial)){byte[] buffer=new byte[81920];int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0)await output.WriteAsync(buffer,0,read,timeout.Token).ConfigureAwait(false);}}}
                            // A candidate is accepted only if its ZIP opens and contains at least
                            // one .rfa entry.
                            using(ZipArchive test=ZipFile.OpenRead(partial)) if(!test.Entries.Any(e=>e.FullName.EndsWith(".rfa",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("ZIP contains no RFA.");
                            downloaded=candidate;attempts.Add(candidate+" : OK");break;
                        }
                        catch(Exception e)when(e is HttpRequestException||e is IOException||e is InvalidDataException||e is OperationCanceledException){if(File.Exists(partial))File.Delete(partial);token.ThrowIfCancellationRequested();attempts.Add(candidate+" : "+e.Message);}
                    }
                }
                // The attempt list is saved before the failure check, so it is also kept when
                // every candidate fails.
                File.WriteAllLines(Path.Combine(folder,"download-attempts.txt"),attempts);
                if(downloaded==null)throw new IOException("All download locations failed: "+string.Join(" | ",attempts));
                using(ZipArchive z=ZipFile.OpenRead(partial))
                {
                    string extract=Path.Combine(folder,"Extracted"),full=Path.GetFullPath(extract),prefix=full+Path.DirectorySeparatorChar;
                    // Every entry is checked before anything is extracted. A path that resolves
                    // outside "Extracted", such as "../x.rfa", rejects the whole archive.
                    foreach(ZipArchiveEntry e in z.Entries)if(!Path.GetFullPath(Path.Combine(extract,e.FullName)).StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsafe ZIP entry path.");
                    foreach(ZipArchiveEntry e in z.Entries)
                    {
                        token.ThrowIfCancellationRequested();string target=Path.GetFullPath(Path.Combine(extract,e.FullName));
                        // An entry with an empty Name is a directory. Files are extracted without
                        // overwriting, so a duplicate entry throws.
                        if(string.IsNullOrEmpty(e.Name))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target));e.ExtractToFile(target,false);}
                    }
                    string[] rfas=Directory.GetFiles(extract,"*.rfa",SearchOption.AllDirectories),named=rfas.Where(f=>string.Equals(Path.GetFileNameWithoutExtension(f),product.ProductName,StringComparison.OrdinalIgnoreCase)).ToArray();
                    // Prefers exactly one RFA named like the product, and otherwise the only RFA
                    // present. For A.rfa and B.rfa with product B, B.rfa is chosen; three RFAs
                    // with none matching throw.
                    string rfa=named.Length==1?named[0]:(rfas.Length==1?rfas[0]:null);
                    if(rfa==null)throw new InvalidDataException("ZIP contains no unambiguous RFA for "+product.ProductName);
                    File.WriteAllText(Path.Combine(folder,"source.txt"),"Product ID: "+product.Id+Environment.NewLine+"Catalog URL: "+direct+Environment.NewLine+"Downloaded URL: "+downloaded+Environment.NewLine+"RFA: "+rfa);
                    // The archive is disposed before the rename because the open handle would
                    // block moving the file.
                    z.Dispose();File.Move(partial,archive);return rfa;
                }
            }
            catch{if(File.Exists(partial))File.Delete(partial);throw;}
        }

        /// <summary>
        /// The signature file is named by the SHA-256 hex of the UTF-8 target path, under
        /// ".preview-state" in the output root.
        /// </summary>
        private string SignaturePath(string target){using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(target))).Replace("-","");return Path.Combine(root,".preview-state",hash+".txt");}}
        /// <summary>
        /// A file counts as valid when it exists and the WPF decoder loads a first frame with
        /// positive width. Any exception means invalid.
        /// </summary>
        private static bool ValidPng(string path){if(!File.Exists(path)) return false; try{using(FileStream fs=File.OpenRead(path)){System.Windows.Media.Imaging.PngBitmapDecoder decoder=new System.Windows.Media.Imaging.PngBitmapDecoder(fs,System.Windows.Media.Imaging.BitmapCreateOptions.None,System.Windows.Media.Imaging.BitmapCacheOption.OnLoad); return decoder.Frames.Count>0&&decoder.Frames[0].PixelWidth>0;}}catch{return false;}}
        /// <summary>
        /// Bits of i pick min or max per axis: bit 0 for X, bit 1 for Y, bit 2 for Z. This yields
        /// all 8 corners, each passed through the box transform.
        /// </summary>
        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ b){for(int i=0;i<8;i++)yield return b.Transform.OfPoint(new XYZ((i&1)==0?b.Min.X:b.Max.X,(i&2)==0?b.Min.Y:b.Max.Y,(i&4)==0?b.Min.Z:b.Max.Z));}
        /// <summary>
        /// Returns the viewing direction used in Export. Any unlisted name, including plain
        /// isometric, gives (1,1,-1).
        /// </summary>
        private static XYZ Direction(string a){return a=="Front"?XYZ.BasisY:a=="Back"?-XYZ.BasisY:a=="Right"?-XYZ.BasisX:a=="Left"?XYZ.BasisX:a=="Top"?-XYZ.BasisZ:a=="Bottom"?XYZ.BasisZ:a=="ReverseIsometric"?new XYZ(-1,-1,-1):new XYZ(1,1,-1);}
        /// <summary>
        /// Invalid file-name characters become '_', null becomes "default", and trailing dots and
        /// spaces are trimmed.
        /// </summary>
        private static string Safe(string name){return new string((name??"default").Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray()).TrimEnd('.',' ');}
        private void Write(string text){File.AppendAllText(log,DateTime.Now.ToString("O")+" "+text+Environment.NewLine);}
        /// <summary>
        /// The family is closed without saving, and a failed close throws before the fields are
        /// cleared. The work folder is deleted only if it lies under the temp path with the preview
        /// prefix, and delete errors are ignored.
        /// </summary>
        private void CloseFamily(){if(family!=null){if(!family.Close(false))throw new InvalidOperationException("Could not close temporary family.");family=null;view=null;} if(work!=null&&Path.GetFullPath(work).StartsWith(Path.GetFullPath(Path.GetTempPath())+"VELVEREN-Preview-",StringComparison.OrdinalIgnoreCase)){try{Directory.Delete(work,true);}catch(IOException){}catch(UnauthorizedAccessException){}work=null;}}
        /// <summary>
        /// Closes any open family, then logs the summary and reports it through Progress before
        /// invoking Finished.
        /// </summary>
        private void Finish(){CloseFamily();Running=false;string m=(Cancel?"Cancelled. ":"Completed. ")+success+" exported, "+skipped+" skipped, "+failed+" failed. Report: "+log;Write(m);Progress?.Invoke(m);Finished?.Invoke();}
    }

    /// <summary>
    /// One product of a preview run and the family file downloaded for it (null until then).
    /// </summary>
    internal class PreviewProduct
    {
        internal PreviewProduct(BusbarPluginProduct product) { Product = product; }
        internal BusbarPluginProduct Product { get; }
        /// <summary>
        /// Set from the download result in Execute and cleared by Begin at the start of every run.
        /// </summary>
        internal string Path { get; set; }
    }
}
