/*
 * Lists MP4 recordings from a folder, grouped by the camera id taken from each file name, and
 * plays the selected one through external ffmpeg processes. Selecting a file resets position and
 * starts a probe that reads the duration and whether an audio stream exists from ffmpeg's stderr.
 * Playback waits for that probe, then a background task reads MJPEG frames piped from ffmpeg at 15
 * fps, splits them on JPEG markers and shows each bitmap on the UI thread, with audio from a
 * second process. A cancellation source and a generation counter tie each decode run to the state
 * that started it. Seeking stops playback, then either restarts it or extracts one still frame.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace MelvaLia.Viewer;

public sealed class RecordingsViewModel:Observable,IDisposable{
 /// <summary>
 /// The id group allows hyphens, so for "MelvaLia-a-b-12345678-123456-x.mp4" backtracking makes the
 /// id "a-b" and the digit groups still match.
 /// </summary>
 static readonly Regex NamePattern=new("^MelvaLia-(?<id>[A-Za-z0-9_-]+)-\\d{8}-\\d{6}-[A-Za-z0-9]+\\.mp4$",RegexOptions.Compiled);
 readonly string directory,ffmpeg;
 CancellationTokenSource? playback;
 public ObservableCollection<RecordingFile>Files{get;}=[];
 public ObservableCollection<RecordingGroup>Groups{get;}=[];
 RecordingFile? selected;
 Bitmap? frame;
 bool playing,scrubbing,hasAudio;
 /// <summary>
 /// Raised both when a run starts and when one is stopped; a finishing run clears Playing only if
 /// its number still matches, so a cancelled run cannot reset a newer run's state.
 /// </summary>
 int playbackGeneration;
 Task playbackTask=Task.CompletedTask;
 /// <summary>
 /// Awaited by PlayAsync so that Duration and hasAudio are known before decoding starts.
 /// </summary>
 Task probeTask=Task.CompletedTask;
 double position,duration,seekPosition;
 string error="";

 public RecordingsViewModel(string? folder=null){
  var videos=Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
  if(string.IsNullOrWhiteSpace(videos))videos=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Videos");
  directory=folder??Path.Combine(videos,"MelvaLia Viewer");
  var bundledFfmpeg=Path.Combine(AppContext.BaseDirectory,"ffmpeg.exe");
  // Uses ffmpeg.exe beside the application if present, otherwise leaves "ffmpeg" for the process
  // start to resolve.
  ffmpeg=File.Exists(bundledFfmpeg)?bundledFfmpeg:"ffmpeg";
  RefreshCommand=new AsyncCommand(()=>{Refresh();return Task.CompletedTask;},e=>Error=e.Message);
  TogglePlaybackCommand=new AsyncCommand(()=>Playing?PauseAsync():PlayAsync(),e=>Error=e.Message);
  SeekCommand=new AsyncCommand(()=>SeekAsync(SeekPosition),e=>Error=e.Message);
  Refresh();
 }

 public bool Empty=>Files.Count==0;
 public string Folder=>directory;
 public RecordingFile? Selected{get=>selected;set{if(selected==value)return;
  // PauseAsync is not awaited here, but it sets Playing to false before its first await.
  PauseAsync();Set(ref selected,value);foreach(var group in Groups)foreach(var entry in group.Entries)entry.IsSelected=entry.File.Path==value?.Path;
  Changed(nameof(HasSelected));Changed(nameof(ShowPlayHint));Position=0;Duration=0;SeekPosition=0;ReplaceFrame(null);Error="";hasAudio=false;
  // Each selection starts its own probe; an older probe that finishes late checks Selected and
  // drops its result.
  probeTask=value is null?Task.CompletedTask:ReadDurationAsync(value);}}
 public Bitmap? Frame=>frame;
 public bool HasFrame=>frame is not null;
 public bool ShowPlayHint=>selected is not null&&frame is null;
 public bool HasSelected=>selected is not null;
 public bool Playing{get=>playing;private set{Set(ref playing,value);Changed(nameof(PlaybackLabel));}}
 public string PlaybackLabel=>Playing?"Пауза":"Продолжить";
 public double Position{get=>position;private set{Set(ref position,value);Changed(nameof(TimeLabel));}}
 public double Duration{get=>duration;private set{Set(ref duration,value);Changed(nameof(TimeLabel));}}
 public double SeekPosition{get=>seekPosition;set=>Set(ref seekPosition,value);}
 /// <summary>
 /// Example: Position 75.5 and Duration 62.5 give "00:01:15 / 00:01:02".
 /// </summary>
 public string TimeLabel=>$"{TimeSpan.FromSeconds(Position):hh\\:mm\\:ss} / {TimeSpan.FromSeconds(Duration):hh\\:mm\\:ss}";
 public string Error{get=>error;private set=>Set(ref error,value);}
 public ICommand RefreshCommand{get;}
 public ICommand TogglePlaybackCommand{get;}
 public ICommand SeekCommand{get;}
 /// <summary>
 /// While scrubbing, the decode loop updates Position but leaves SeekPosition to the slider.
 /// </summary>
 public void BeginScrub()=>scrubbing=true;

 public void EndScrub(){
  if(!scrubbing)return;
  scrubbing=false;
  SeekCommand.Execute(null);
 }

 /// <summary>
 /// A missing folder gives an empty array; matches are ordered newest first by last write time.
 /// </summary>
 internal static RecordingFile[] Scan(string folder)=>Directory.Exists(folder)
  ?Directory.EnumerateFiles(folder,"*.mp4").Select(path=>(path,match:NamePattern.Match(Path.GetFileName(path)))).Where(item=>item.match.Success)
   .Select(item=>{var info=new FileInfo(item.path);return new RecordingFile(item.path,item.match.Groups["id"].Value,info.LastWriteTime,info.Length);})
   .OrderByDescending(file=>file.Created).ToArray()
  :[];

 /// <summary>
 /// GroupBy keeps first-appearance order, so with newest-first input the groups and their entries
 /// stay newest first.
 /// </summary>
 internal static RecordingGroup[] GroupByCamera(RecordingFile[] files,Func<RecordingFile,Task> open)=>files
  .GroupBy(file=>file.CameraId,StringComparer.Ordinal).Select(group=>new RecordingGroup(group.Key,group.ToArray(),open)).ToArray();

 /// <summary>
 /// Selection and expanded groups are remembered by path and camera id, because the collections are
 /// rebuilt with new objects; a file that disappeared leaves nothing selected.
 /// </summary>
 public void Refresh(){
  var current=Selected?.Path;
  var expanded=Groups.Where(group=>group.Expanded).Select(group=>group.CameraId).ToHashSet(StringComparer.Ordinal);
  var scanned=Scan(directory);
  if(selected is not null)Selected=null;
  Files.Clear();
  foreach(var file in scanned)Files.Add(file);
  Groups.Clear();
  foreach(var group in GroupByCamera(scanned,async file=>{Selected=file;await PlayAsync();})){group.Expanded=expanded.Contains(group.CameraId);Groups.Add(group);}
  Changed(nameof(Empty));
  if(current is null)return;
  Selected=scanned.FirstOrDefault(file=>file.Path==current);
  var selectedGroup=Groups.FirstOrDefault(group=>group.CameraId==Selected?.CameraId);
  if(selectedGroup is not null)selectedGroup.Expanded=true;
 }

 /// <summary>
 /// The file need not match the name pattern or be in Files; its metadata is read directly.
 /// </summary>
 public async Task OpenFileAsync(string path,string cameraId){
  if(!File.Exists(path))return;
  var info=new FileInfo(path);
  Selected=new(path,cameraId,info.LastWriteTime,info.Length);
  await PlayAsync();
 }

 ProcessStartInfo FfmpegInfo(bool output,params string[] arguments){
  // Standard error is always redirected so callers can read ffmpeg's messages; ArgumentList passes
  // each argument separately.
  var info=new ProcessStartInfo(ffmpeg){RedirectStandardOutput=output,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true};
  foreach(var argument in arguments)info.ArgumentList.Add(argument);
  return info;
 }

 async Task ReadDurationAsync(RecordingFile file){
  try{
   // With only an input, ffmpeg prints stream information to stderr; the exit code is not checked,
   // only the text is parsed.
   using var process=new Process{StartInfo=FfmpegInfo(false,"-hide_banner","-i",file.Path)};
   process.Start();
   var output=await process.StandardError.ReadToEndAsync();await process.WaitForExitAsync();
   var match=Regex.Match(output,@"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
   if(Selected!=file)return;
   hasAudio=Regex.IsMatch(output,@"Stream #\d+:\d+.*Audio:");
   // Example: "Duration: 00:01:02.50" gives 0*3600+1*60+2.5 = 62.5 seconds.
   if(match.Success)Duration=int.Parse(match.Groups[1].Value)*3600+int.Parse(match.Groups[2].Value)*60+
    double.Parse(match.Groups[3].Value,CultureInfo.InvariantCulture);
  }catch(Exception exception){if(Selected==file)Error=exception.Message;}
 }

 async Task PlayAsync(){
  // Does nothing with no selection or while already playing; playback resumes from the current
  // Position.
  var file=Selected;if(file is null||Playing)return;
  await StopPlaybackAsync();await probeTask;if(Selected!=file)return;
  var start=Position;
  var cancel=new CancellationTokenSource();playback=cancel;var generation=++playbackGeneration;
  Playing=true;Error="";
  playbackTask=Task.Run(()=>DecodeAsync(file,start,generation,hasAudio,cancel.Token));
 }

 async Task PauseAsync(){Playing=false;await StopPlaybackAsync();}
 public Task StopAsync()=>PauseAsync();

 async Task SeekAsync(double seconds){
  var file=Selected;if(file is null)return;
  var resume=Playing;
  await PauseAsync();
  if(Selected!=file)return;
  // Example: with Duration 62.5, a seek to 70 clamps to 62.5; when the duration is unknown (0)
  // every seek becomes 0.
  Position=Math.Clamp(seconds,0,Duration);
  SeekPosition=Position;
  ReplaceFrame(null);
  if(resume)await PlayAsync();else await ShowFrameAtAsync(file,Position);
 }

 async Task ShowFrameAtAsync(RecordingFile file,double seconds){
  // Stays 0.1 s before the end so a frame still exists to decode; with 62.5 the target is 62.4.
  var target=Math.Max(0,Math.Min(seconds,Duration-.1));
  using var process=new Process{StartInfo=FfmpegInfo(true,"-hide_banner","-loglevel","error","-nostdin","-ss",target.ToString(CultureInfo.InvariantCulture),
   "-i",file.Path,"-frames:v","1","-an","-q:v","5","-f","image2pipe","-vcodec","mjpeg","pipe:1")};
  // Stderr is drained in parallel with stdout so neither pipe can fill and stall the process.
  process.Start();using var image=new MemoryStream();var stderr=process.StandardError.ReadToEndAsync();
  await process.StandardOutput.BaseStream.CopyToAsync(image);await process.WaitForExitAsync();
  var message=await stderr;
  if(process.ExitCode!=0)throw new System.IO.IOException("FFmpeg: "+message.Trim());
  // The still is dropped if the selection changed or playback started while ffmpeg ran.
  if(Selected!=file||Playing||image.Length==0)return;
  image.Position=0;ReplaceFrame(new(image));
 }

 async Task StopPlaybackAsync(){
  // Fields are cleared before awaiting so a following PlayAsync starts from a clean state;
  // cancellation from the old run is swallowed.
  var cancel=playback;
  var task=playbackTask;
  playback=null;
  playbackTask=Task.CompletedTask;
  playbackGeneration++;
  cancel?.Cancel();
  try{await task;}catch(OperationCanceledException){}
  cancel?.Dispose();
 }

 async Task DecodeAsync(RecordingFile file,double start,int generation,bool audio,CancellationToken token){
  // The linked source lets the finally block stop audio even when video ends without cancellation.
  using var stop=CancellationTokenSource.CreateLinkedTokenSource(token);
  var sound=Task.CompletedTask;
  try{
   sound=audio?PlaySoundAsync(file,start,stop.Token):Task.CompletedTask;
   // -re makes ffmpeg read at the native rate, so frames arrive at real-time pace and fps=15 thins
   // them.
   using var process=new Process{StartInfo=FfmpegInfo(true,"-hide_banner","-loglevel","error","-nostdin","-re","-ss",start.ToString(CultureInfo.InvariantCulture),
    "-i",file.Path,"-an","-vf","fps=15","-q:v","5","-f","image2pipe","-vcodec","mjpeg","pipe:1")};
   process.Start();
   // Killing the process closes its output, which ends the frame loop on cancellation.
   using var cancel=token.Register(()=>
   {try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}});
   // Position is estimated from elapsed wall time since start, not from frame timestamps.
   var stderr=process.StandardError.ReadToEndAsync();var clock=Stopwatch.StartNew();
   await foreach(var jpeg in JpegFrames(process.StandardOutput.BaseStream,token)){
    using var bytes=new MemoryStream(jpeg);var bitmap=new Bitmap(bytes);await Dispatcher.UIThread.InvokeAsync(()=>
    {if(token.IsCancellationRequested||Selected!=file){bitmap.Dispose();return;}
     ReplaceFrame(bitmap);Position=Math.Min(Duration,start+clock.Elapsed.TotalSeconds);if(!scrubbing)SeekPosition=Position;});}
   await process.WaitForExitAsync(token);await sound;var message=await stderr;
   if(process.ExitCode!=0)throw new IOException("FFmpeg: "+message.Trim());
  }catch(OperationCanceledException)when(token.IsCancellationRequested){}
  catch(Exception exception){if(!token.IsCancellationRequested)await Dispatcher.UIThread.InvokeAsync(()=>Error=exception.Message);}
  finally{
   // Audio is stopped and awaited with errors ignored before Playing is cleared for the current
   // generation only.
   stop.Cancel();try{await sound;}catch(Exception){}
   await Dispatcher.UIThread.InvokeAsync(()=>{if(generation==playbackGeneration)Playing=false;});
  }
 }

 /// <summary>
 /// Audio goes to AudioPlayer as mono 16 kHz signed 16-bit little-endian PCM.
 /// </summary>
 async Task PlaySoundAsync(RecordingFile file,double start,CancellationToken token){
  using var process=new Process{StartInfo=FfmpegInfo(true,"-hide_banner","-loglevel","error","-nostdin","-ss",start.ToString(CultureInfo.InvariantCulture),
   "-i",file.Path,"-vn","-ac","1","-ar","16000","-f","s16le","pipe:1")};
  process.Start();using var cancel=token.Register(()=>{try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}});
  var stderr=process.StandardError.ReadToEndAsync();
  await AudioPlayer.PlayAsync(process.StandardOutput.BaseStream,token);
  await process.WaitForExitAsync(token);
  if(process.ExitCode!=0)throw new IOException("FFmpeg (звук): "+(await stderr).Trim());
 }

 /// <summary>
 /// Bytes before an FF D8 start marker are skipped; a frame is copied until FF D9. Because previous
 /// survives across reads, markers split between two buffers are still found.
 /// </summary>
 internal static async IAsyncEnumerable<byte[]> JpegFrames(Stream stream,[System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken token){
  var buffer=new byte[32768];using var image=new MemoryStream();int previous=0;
  while(true){var read=await stream.ReadAsync(buffer,token);if(read<=0)yield break;
   for(var index=0;index<read;index++){var value=buffer[index];
    if(image.Length==0&&(previous!=0xff||value!=0xd8)){previous=value;continue;}
    // The FF of the start marker was skipped as a lone byte, so it is written back before D8.
    if(image.Length==0)image.WriteByte(0xff);image.WriteByte(value);
    // Stops at 8 MiB so a stream without an end marker cannot grow the buffer without limit.
    if(image.Length>8*1024*1024)throw new InvalidDataException("Кадр записи слишком велик.");
    if(previous==0xff&&value==0xd9){yield return image.ToArray();image.SetLength(0);}
    previous=value;}}
 }

 void ReplaceFrame(Bitmap? value){
  var old=frame;frame=value;Changed(nameof(Frame));Changed(nameof(HasFrame));Changed(nameof(ShowPlayHint));
  // The old bitmap is disposed later at background priority, after bindings have moved to the new
  // frame.
  if(old is not null)Dispatcher.UIThread.Post(old.Dispose,DispatcherPriority.Background);
 }

 /// <summary>
 /// Cancels the run without waiting for it and releases the shown frame.
 /// </summary>
 public void Dispose(){playback?.Cancel();ReplaceFrame(null);}
}
