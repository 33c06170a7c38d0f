/*
 * Presents one camera to the grid. The DeviceInfo snapshot supplies most properties, and the
 * latest frame and an error message supply the rest. Update swaps the snapshot and raises
 * notifications for every device-derived property, while ReplaceFrame and SetFrameError drive the
 * frame and error ones. Each command runs an owner-supplied callback and shows any failure as this
 * camera's error.
 */
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
namespace MelvaLia.Viewer;
public sealed class CameraViewModel : Observable
{
    /// <summary>
    /// Names raised on every Update; a new property derived from the device snapshot has to be
    /// listed here for its bindings to refresh.
    /// </summary>
    private static readonly string[] DeviceProperties=["Address","Online","Paused","PttStatus","IncomingCallId","GroupId","GroupName","GroupSpeak","Recording",
        "Status","Details","IsLive","IsStale","IncomingAudioText","HasIncomingAudio","HasIncomingCall","CanRecord","RecordingHint","CanTogglePause","PauseHint"];
    private DeviceInfo device;
    private Bitmap? frame;
    private string error="";
    public CameraViewModel(DeviceInfo device,Func<CameraViewModel,Task> toggle,Action<CameraViewModel> open,Func<CameraViewModel,bool,Task> answer,Func<CameraViewModel,Task> record)
    {
        this.device=device;
        TogglePauseCommand=new AsyncCommand(()=>toggle(this),e=>SetFrameError(e.Message));
        ToggleRecordingCommand=new AsyncCommand(()=>record(this),e=>SetFrameError(e.Message));
        AcceptCallCommand=new AsyncCommand(()=>answer(this,true),e=>SetFrameError(e.Message));
        DeclineCallCommand=new AsyncCommand(()=>answer(this,false),e=>SetFrameError(e.Message));
        OpenCommand=new AsyncCommand(()=>{open(this);return Task.CompletedTask;},e=>SetFrameError(e.Message));
    }
    public string Id=>device.Id;
    public string Name=>device.Id;
    public string Address=>device.Address;
    public bool Online=>device.Online;
    /// <summary>
    /// Setting it replaces the snapshot with Streaming inverted, so it notifies through Update just
    /// as a server change does.
    /// </summary>
    public bool Paused { get=>!device.Streaming; set=>Update(device with {Streaming=!value}); }
    public string PttStatus=>device.PttStatus??"";
    public string IncomingCallId=>device.IncomingCallId??"";
    public int GroupId=>device.GroupId;
    public string GroupName=>device.GroupName;
    public bool GroupSpeak=>device.GroupSpeak;
    public bool Recording=>device.Recording;
    public SemaphoreSlim StreamControl { get; }=new(1,1);
    public string? FrameTag { get; set; }
    public Bitmap? Frame=>frame;
    public bool ShowPlaceholder=>frame is null;
    /// <summary>
    /// IsLive and IsStale depend on the error, so they are raised along with it.
    /// </summary>
    public string Error { get=>error; private set { if(Set(ref error,value)) { Changed(nameof(HasError));Changed(nameof(IsLive));Changed(nameof(IsStale)); } } }
    public bool HasError=>Error.Length>0;
    public bool IsLive=>Online&&!Paused&&frame is not null&&!HasError;
    public bool IsStale=>Online&&!Paused&&HasError;
    /// <summary>
    /// Precedence: text from the device wins, then no connection, then pause, then no frame yet,
    /// else live. E.g. online and streaming with no frame and empty status shows the waiting text.
    /// </summary>
    public string Status=>device.Status.Length>0?device.Status:!Online?"Нет связи":Paused?"Пауза":frame is null?"Ожидание видео…":"В эфире";
    public string Details=>"Группа «"+GroupName+"»"+(device.Battery is { } battery?$" · заряд {battery}%":"")
        +(!Online&&device.LastSeen is { } seen?$" · был в сети {seen.LocalDateTime:dd.MM HH:mm}":"");
    public string IncomingAudioText=>PttStatus;
    public bool HasIncomingAudio=>PttStatus.Length>0;
    public bool HasIncomingCall=>IncomingCallId.Length>0;
    public bool CanRecord=>Online;
    public string RecordingHint=>Recording?"Остановить запись":"Начать запись";
    public bool CanTogglePause=>Online;
    public string PauseHint=>Paused?"Возобновить видео":"Приостановить видео";
    public ICommand TogglePauseCommand { get; }
    public ICommand ToggleRecordingCommand { get; }
    public ICommand AcceptCallCommand { get; }
    public ICommand DeclineCallCommand { get; }
    public ICommand OpenCommand { get; }
    public void Update(DeviceInfo value)
    {
        // Records compare by value, so an identical snapshot raises nothing.
        if(value==device) return;
        device=value;
        foreach(string name in DeviceProperties) Changed(name);
    }
    public void ReplaceFrame(Bitmap? value)
    {
        Bitmap? old=frame;
        frame=value;
        // A new frame clears the error; a null frame leaves it.
        if(value is not null) Error="";
        Changed(nameof(Frame));Changed(nameof(ShowPlaceholder));Changed(nameof(IsLive));Changed(nameof(Status));
        // Disposal of the old bitmap is queued to the UI thread at background priority, after the
        // change notifications above, rather than done here.
        if(old is not null) Dispatcher.UIThread.Post(old.Dispose,DispatcherPriority.Background);
    }
    public void SetFrameError(string message)=>Error=message;
}
