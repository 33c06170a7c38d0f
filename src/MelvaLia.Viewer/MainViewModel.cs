/*
 * Runs a camera viewer: it starts a local server on a local network address, polls it for devices,
 * alarms and frames, and switches between the camera grid, one focused camera, and the groups,
 * alarms and recordings panels. Begin starts RunAsync, which every three seconds reads the local
 * addresses, restarts the server when its address disappears, and otherwise re-checks USB
 * provisioning. While the server runs, PollAsync refreshes devices about every second and alarms
 * about every three seconds, keeps one frame request in flight per streaming camera, and feeds
 * device lists through Reconcile into Cameras. Camera audio, push-to-talk, incoming calls, group
 * audio and the USB watcher each run as a task with its own cancellation source, and each new
 * audio loop awaits the previous one before it starts. StopAsync and CloseAsync cancel these
 * sources and wait for the tasks before they stop the server.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Input;
using Avalonia.Media.Imaging;
namespace MelvaLia.Viewer;
public sealed class MainViewModel : Observable
{
    private readonly ServerProcess server=new();
    public GroupsViewModel GroupEditor { get; }
    /// <summary>
    /// Root token for the whole view model. Camera audio and talk sources link to it, and it is
    /// cancelled only in CloseAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// polling is created in StartAsync each time the server starts. The USB and group-audio
    /// sources link to its token, so cancelling polling also stops them.
    /// </summary>
    private CancellationTokenSource? polling,usbCancellation,groupsAudioCancellation;
    /// <summary>
    /// Every task starts completed, so the first await on a task, before any work has run, returns
    /// at once.
    /// </summary>
    private Task pollTask=Task.CompletedTask,usbTask=Task.CompletedTask,startTask=Task.CompletedTask,stopTask=Task.CompletedTask,audioTask=Task.CompletedTask,groupsAudioTask=Task.CompletedTask;
    private bool showGroups;
    public RecordingsViewModel Recordings { get; }=new(null);
    private bool showAlarms;
    private bool showRecordings;
    public AlarmsViewModel Alarms { get; }
    /// <summary>
    /// ShowCameras is derived from all three panel flags, so each panel setter also raises its
    /// change.
    /// </summary>
    public bool ShowGroups { get=>showGroups; private set { Set(ref showGroups,value); Changed(nameof(ShowCameras)); } }
    public bool ShowAlarms { get=>showAlarms; private set { Set(ref showAlarms,value); Changed(nameof(ShowCameras)); } }
    public bool ShowRecordings { get=>showRecordings; private set { Set(ref showRecordings,value); Changed(nameof(ShowCameras)); } }
    public bool ShowCameras=>!ShowGroups&&!ShowAlarms&&!ShowRecordings;
    public ICommand GroupsCommand { get; }
    public ICommand AlarmsCommand { get; }
    public ICommand CamerasCommand { get; }
    public ICommand RecordingsCommand { get; }
    /// <summary>
    /// With no camera selected, this falls back to the default group name.
    /// </summary>
    public string SelectedGroupName => SelectedCamera?.GroupName??"Основная";
    private void UpdateGroupsAudio()
    {
        // Group audio plays only in the grid view, while the server runs and polling is live, and
        // not while closing or talking.
        bool play=running&&!closing&&SelectedCamera is null&&!IsTalking&&polling is {IsCancellationRequested:false};
        if(!play)
        {
            groupsAudioCancellation?.Cancel();
            // Only the cancellation request is sent here. The running loop disposes the source
            // through its using block, and the null lets a later call start a new loop.
            groupsAudioCancellation=null;
            return;
        }
        // A loop is already playing, so a second one is not started.
        if(groupsAudioCancellation is not null) return;
        CancellationTokenSource cancellation=CancellationTokenSource.CreateLinkedTokenSource(polling!.Token);
        groupsAudioCancellation=cancellation;
        // The new loop receives the old task and waits for it first, so two group-audio loops
        // never play at once.
        groupsAudioTask=RunGroupsAudioAsync(groupsAudioTask,cancellation);
    }
    private async Task RunGroupsAudioAsync(Task previous,CancellationTokenSource stop)
    {
        using(stop)
        {
            await previous;
            while(!stop.IsCancellationRequested)
            {
                try { await server.PlayGroupsAsync(stop.Token); }
                catch(OperationCanceledException) when(stop.IsCancellationRequested) { return; }
                catch(Exception exception) { Error="Звук групп: "+exception.Message; }
                try { await Task.Delay(1000,stop.Token); }
                catch(OperationCanceledException) { return; }
            }
        }
    }
    /// <summary>
    /// Called on the UI thread when the call's audio stream reports it is ready. It starts the
    /// microphone once per session and ignores a stale session or a camera that can no longer talk.
    /// </summary>
    internal void CallAudioReady(string session)
    {
        if(callSession!=session||callMicrophoneStarted||!CanTalk) return;
        callMicrophoneStarted=true;
        StartTalkAsync();
    }
    public bool InCall=>callSession is not null;
    public ICommand EndCallCommand { get; }
    private async Task AnswerCallAsync(CameraViewModel camera,bool accept)
    {
        // Guard against a second answer while the first is still awaiting the server.
        if(answeringCall) return;
        answeringCall=true;
        try
        {
            string session=camera.IncomingCallId;
            // An empty id means no call is pending, so there is nothing to answer or reject.
            if(session.Length==0) return;
            if(!accept)
            {
                await server.RejectCallAsync(camera.Id,session,lifetime.Token);
                return;
            }
            // Any talk and camera audio are stopped and awaited before the call's audio stream
            // replaces them.
            StopTalk();
            await talkTask;
            // Deselecting first means the setter ends only a previous call. The new callSession is
            // then set before the camera is reselected, so the setter's UpdateAudio passes it into
            // RunAudioAsync.
            SelectedCamera=null;
            audioCancellation?.Cancel();
            await audioTask;
            // Audio needs an unpaused camera, so a paused camera is resumed first.
            if(camera.Paused) await ToggleAsync(camera);
            callSession=session;
            callMicrophoneStarted=false;
            Changed(nameof(InCall));Changed(nameof(TalkLabel));
            SelectedCamera=camera;
            TalkStatus="Входящий вызов: подключение звука и микрофона…";
        }
        finally { answeringCall=false; }
    }
    private void EndCall()
    {
        if(callSession is null) return;
        // The session is cleared before deselecting, so the SelectedCamera setter does not handle
        // the call a second time.
        callSession=null;
        Changed(nameof(InCall));Changed(nameof(TalkLabel));
        SelectedCamera=null;
    }
    private CancellationTokenSource? audioCancellation;
    private CameraViewModel? audioCamera;
    private string? callSession;
    private bool answeringCall;
    private bool callMicrophoneStarted;
    /// <summary>
    /// These delegates default to the server's methods in the constructor. The constructor
    /// parameters can replace them.
    /// </summary>
    private readonly Func<string,CancellationToken,string,Task> incomingTalk;
    private readonly Func<string,CancellationToken,Task> playAudio;
    private readonly Func<string,CancellationToken,Task> talk;
    private readonly Func<string,Action<string>,CancellationToken,Task> watchUsb;
    private CancellationTokenSource? talkCancellation;
    private string activeAddress="";
    private bool wifiReady;
    public async Task<bool> PauseAutomaticUsbAsync()
    {
        // Remembers whether provisioning was active, so that ResumeAutomaticUsbAsync restarts only
        // in that case.
        resumeUsb|=wifiReady;
        wifiReady=false;
        Changed(nameof(WifiReady));
        // If the gate is not free within five seconds, this returns false and leaves the watcher
        // running.
        if(!await usbGate.WaitAsync(TimeSpan.FromSeconds(5))) return false;
        try
        {
            usbCancellation?.Cancel();
            await usbTask;
            usbCancellation?.Dispose();
            usbCancellation=null;
            // Clearing the remembered networks makes the next UpdateUsbAsync call re-evaluate even
            // when the address list is unchanged.
            activeNetworks="";
            UsbStatus="Автонастройка остановлена. Для её запуска нажмите «Настроить A11».";
            return true;
        }
        finally { usbGate.Release(); }
    }
    private bool resumeUsb;
    public async Task ResumeAutomaticUsbAsync()
    {
        if(!resumeUsb||closing) return;
        resumeUsb=false;
        await StartAutomaticUsbAsync();
    }
    private Task StartAutomaticUsbAsync()
    {
        wifiReady=true;Changed(nameof(WifiReady));
        activeNetworks="";
        // The list is sorted ordinally so its joined form compares equal across calls when the set
        // of addresses has not changed.
        return UpdateUsbAsync(ServerProcess.LocalAddresses().Order(StringComparer.Ordinal).ToArray());
    }
    public MainViewModel():this(null,null,null,null)
    {
    }
    internal MainViewModel(Func<string,CancellationToken,Task>? playAudio,Func<string,Action<string>,CancellationToken,Task>? watchUsb=null,Func<string,CancellationToken,Task>? talk=null,Func<string,CancellationToken,string,Task>? incomingTalk=null)
    {
        // The second callback opens the alarm's camera only if it is still listed and online, and
        // it closes the alarms panel.
        Alarms=new(
            id=>server.MarkAlarmReadAsync(id,lifetime.Token),
            id=>
            {
                CameraViewModel? camera=Cameras.FirstOrDefault(c=>c.Id==id);
                if(camera is null||!camera.Online) return;
                ShowAlarms=false;
                SelectedCamera=camera;
            });
        // After the groups are saved, devices are refreshed so that cameras pick up their new
        // group names.
        GroupEditor=new(async groups=>
        {
            await server.SaveGroupsAsync(groups,lifetime.Token);
            await RefreshDevicesAsync(lifetime.Token);
        });
        GroupsCommand=new AsyncCommand(async()=>
        {
            await Recordings.StopAsync();
            SelectedCamera=null;ShowRecordings=false;ShowAlarms=false;ShowGroups=true;
            // Server groups are loaded only when the editor has no unsaved edits, so pending
            // changes are not overwritten.
            if(!GroupEditor.IsDirty) GroupEditor.Load(await server.GroupsAsync(lifetime.Token));
        },ShowError);
        CamerasCommand=new AsyncCommand(async()=>
        {
            await Recordings.StopAsync();
            ShowGroups=false;ShowRecordings=false;ShowAlarms=false;
        },ShowError);
        AlarmsCommand=new AsyncCommand(async()=>
        {
            await Recordings.StopAsync();
            SelectedCamera=null;ShowGroups=false;ShowRecordings=false;ShowAlarms=true;
        },ShowError);
        RecordingsCommand=new AsyncCommand(()=>
        {
            SelectedCamera=null;
            ShowGroups=false;ShowAlarms=false;ShowRecordings=true;
            Recordings.Refresh();
            return Task.CompletedTask;
        },ShowError);
        this.playAudio=playAudio??server.PlayAudioAsync;
        this.talk=talk??server.TalkAsync;
        this.incomingTalk=incomingTalk??server.TalkAsync;
        // The default watcher reads WifiSsid and WifiPassword each time it is invoked, so it uses
        // the values current at that moment.
        this.watchUsb=watchUsb??((host,status,token)=>UsbProvisioner.WatchAsync(host,WifiSsid,WifiPassword,status,token));
        WifiCommand=new AsyncCommand(async()=>
        {
            // Input is checked before provisioning starts. The exception is routed to ShowError by
            // the command.
            if(string.IsNullOrWhiteSpace(WifiSsid)||WifiPassword.Length<8)
                throw new ArgumentException("Введите имя Wi-Fi и пароль длиной не менее 8 символов.");
            await StartAutomaticUsbAsync();
        },ShowError);
        EndCallCommand=new AsyncCommand(()=>
        {
            EndCall();
            return Task.CompletedTask;
        },ShowError);
        BackCommand=new AsyncCommand(()=>
        {
            SelectedCamera=null;
            return Task.CompletedTask;
        },ShowError);
    }
    public ObservableCollection<CameraViewModel> Cameras { get; }=[];
    private CameraViewModel? selectedCamera;
    public CameraViewModel? SelectedCamera
    {
        get=>selectedCamera;
        set
        {
            // Assigning the same camera again does nothing, so talk and audio keep running.
            if(selectedCamera==value) return;
            StopTalk();
            // Leaving a camera stops any talk and ends a call with that camera.
            if(selectedCamera is not null&&InCall)
            {
                callSession=null;
                Changed(nameof(InCall));Changed(nameof(TalkLabel));
            }
            // Only the current selection carries the handler, so changes to other cameras do not
            // affect talk or audio.
            if(selectedCamera is not null) selectedCamera.PropertyChanged-=SelectedCameraChanged;
            Set(ref selectedCamera,value);
            // Selecting a camera closes every panel. Clearing the selection leaves the panels as
            // they were.
            if(value is not null) { ShowGroups=false;ShowAlarms=false;ShowRecordings=false; }
            Changed(nameof(SelectedGroupName));
            if(selectedCamera is not null) selectedCamera.PropertyChanged+=SelectedCameraChanged;
            Changed(nameof(IsGrid));Changed(nameof(IsFocused));Changed(nameof(CanTalk));
            UpdateAudio();
        }
    }
    private string audioStatus="";
    public string AudioStatus { get=>audioStatus; private set=>Set(ref audioStatus,value); }
    private void SelectedCameraChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only properties that affect talk eligibility, the group label or audio are handled here.
        if(args.PropertyName is "Online" or "Paused" or "GroupSpeak" or "GroupName")
        {
            if(!CanTalk) StopTalk();
            Changed(nameof(CanTalk));
            Changed(nameof(SelectedGroupName));
            UpdateAudio();
        }
    }

    private void UpdateAudio()
    {
        UpdateGroupsAudio();
        // Camera audio is off while talking outside a call, while closing, while a stop is in
        // progress, or when the camera is offline or paused. During a call, audio stays on while
        // talking.
        CameraViewModel? camera=IsTalking&&!InCall||closing||!stopTask.IsCompleted
            ||SelectedCamera is not {Online:true,Paused:false}?null:SelectedCamera;
        if(camera is null) AudioStatus="Звук выключен";
        // An unchanged target keeps its stream running. The status above is still reset when the
        // target is null.
        if(ReferenceEquals(camera,audioCamera)) return;
        audioCamera=camera;
        audioCancellation?.Cancel();
        audioCancellation=null;
        AudioStatus=camera is null?"Звук выключен":"Подключение звука…";
        if(camera is null) return;
        // This source is linked to lifetime rather than polling, so stopping the server does not
        // cancel audio by itself. StopCoreAsync clears the selection first.
        CancellationTokenSource cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        audioCancellation=cancellation;
        // The session is captured now, so later changes to callSession do not change what this run
        // plays.
        audioTask=RunAudioAsync(audioTask,camera.Id,cancellation,callSession);
    }
    private async Task RunAudioAsync(Task previous,string id,CancellationTokenSource cancellation,string? session)
    {
        using(cancellation)
        {
            // The previous stream must finish first, so only one camera audio stream plays at a
            // time.
            await previous;
            CancellationToken token=cancellation.Token;
            try
            {
                while(!token.IsCancellationRequested)
                {
                    try
                    {
                        AudioStatus="Звук выбранной камеры";
                        // Outside calls the replaceable delegate plays the audio. Calls go to the
                        // server directly with a ready callback.
                        if(session is null) await playAudio(id,token);
                        else
                        {
                            await server.PlayAudioAsync(
                                id,token,
                                session,
                                ()=>Avalonia.Threading.Dispatcher.UIThread.Post(()=>CallAudioReady(session)));
                        }
                        // In a call, the stream ending means the call has ended, so there is no
                        // retry.
                        if(session is not null)
                        {
                            AudioStatus="Входящий вызов завершён";
                            EndCall();
                            return;
                        }
                        // For normal audio, a stream that returns without cancellation is treated
                        // as a failure and retried after one second.
                        if(!token.IsCancellationRequested) throw new EndOfStreamException("Аудиопоток завершён.");
                    }
                    catch(OperationCanceledException) when(token.IsCancellationRequested)
                    {
                        return;
                    }
                    catch(Exception exception)
                    {
                        // An error raised after cancellation counts as a normal stop.
                        if(token.IsCancellationRequested) return;
                        if(session is not null)
                        {
                            EndCall();
                            Error="Входящий вызов: "+exception.Message;
                            return;
                        }
                        AudioStatus="Звук недоступен: "+exception.Message+" Повторное подключение…";
                    }
                    // A cancellation during this delay is caught by the outer handler.
                    await Task.Delay(1000,token);
                }
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested)
            {
            }
        }
    }

    public bool IsGrid=>SelectedCamera is null;
    /// <summary>
    /// Talking needs an online, unpaused camera, and either an active call or a group that allows
    /// speaking.
    /// </summary>
    public bool CanTalk=>!closing&&stopTask.IsCompleted&&SelectedCamera is {Online:true,Paused:false}&&(InCall||SelectedCamera.GroupSpeak);
    public bool IsTalking=>talkCancellation is not null;
    public string TalkLabel=>IsTalking?"Отпустите для остановки":InCall?"Удерживать: ответить регистратору":"Удерживать: говорить в группу";
    private string talkStatus="Выберите регистратор для передачи в его группу";
    public string TalkStatus { get => talkStatus; private set=>Set(ref talkStatus,value); }
    private Task talkTask=Task.CompletedTask;
    public Task StartTalkAsync()
    {
        // When talk cannot start, the current task is returned, so callers can still await it.
        if(!CanTalk||IsTalking||!talkTask.IsCompleted) return talkTask;
        string id=SelectedCamera!.Id;
        talkCancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // A group broadcast stops by itself after 25 seconds. A call has no time limit.
        if(!InCall) talkCancellation.CancelAfter(TimeSpan.FromSeconds(25));
        Changed(nameof(IsTalking));Changed(nameof(TalkLabel));
        // IsTalking is now true, so outside a call UpdateAudio drops the camera audio.
        UpdateAudio();
        return talkTask=RunTalkAsync(id,talkCancellation);
    }
    public void StopTalk()=>talkCancellation?.Cancel();
    private async Task RunTalkAsync(string id,CancellationTokenSource cancellation)
    {
        try
        {
            TalkStatus="Подключение микрофона и интеркома…";
            // Outside calls, the camera audio must fully stop before the microphone channel opens.
            if(!InCall) await audioTask;
            cancellation.Token.ThrowIfCancellationRequested();
            TalkStatus=InCall
                ?"Микрофон включён. Разговор с выбранным регистратором"
                :"Передача в группу «"+SelectedGroupName+"», до 25 секунд. Ожидаем подтверждения устройств.";
            // callSession is read after the wait. If it is null here, the group talk path is used
            // even if talk began for a call.
            string? session=callSession;
            if(session is not null) await incomingTalk(id,cancellation.Token,session);
            else await talk(id,cancellation.Token);
            TalkStatus="Канал передачи закрыт";
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
        {
            TalkStatus="Микрофон выключен";
        }
        catch(Exception exception)
        {
            TalkStatus="Передача не удалась: "+exception.Message;
        }
        finally
        {
            // Clearing the source lets the next StartTalkAsync run. UpdateAudio then brings camera
            // audio back.
            talkCancellation=null;
            cancellation.Dispose();
            Changed(nameof(IsTalking));Changed(nameof(TalkLabel));
            UpdateAudio();
        }
    }
    public bool IsFocused=>SelectedCamera is not null;
    public bool Empty => Cameras.Count==0;
    public bool WifiReady=>wifiReady;
    private string status="Запуск…";
    public string Status { get => status; private set=>Set(ref status,value); }
    private string error="";
    public string Error { get => error; private set=>Set(ref error,value); }
    private string usbStatus="Подключите A11 в сервисном USB-режиме. Программа настроит сервер автоматически.";
    public string UsbStatus { get=>usbStatus; private set=>Set(ref usbStatus,value); }
    /// <summary>
    /// Serialises UpdateUsbAsync and PauseAutomaticUsbAsync, so only one of them restarts the
    /// watcher at a time.
    /// </summary>
    private readonly SemaphoreSlim usbGate=new(1,1);
    private string activeNetworks="";
    private string wifiSsid="";
    private string wifiPassword="";
    /// <summary>
    /// initialized makes Begin start RunAsync at most once.
    /// </summary>
    private bool running,closing,initialized;
    public string WifiSsid { get=>wifiSsid; set=>Set(ref wifiSsid,value); }
    public string WifiPassword { get=>wifiPassword; set=>Set(ref wifiPassword,value); }
    public ICommand WifiCommand { get; }
    public string CountLabel => $"{Cameras.Count(c=>c.Online)} из {Cameras.Count} в сети";
    public ICommand BackCommand { get; }
    private void ShowError(Exception exception)=>Error=exception.Message;

    public void Begin()
    {
        if(initialized||closing) return;
        initialized=true;
        startTask=RunAsync();
    }
    private async Task RunAsync()
    {
        while(!lifetime.IsCancellationRequested)
        {
            string? candidate=null;
            try
            {
                string[] addresses=ServerProcess.LocalAddresses().Order(StringComparer.Ordinal).ToArray();
                // The server's address is gone, so the server is stopped and then started on an
                // address that is still present.
                if(ShouldRestartServer(addresses)) await StopAsync();
                if(!running)
                {
                    if(addresses.Length==0) Status="Ожидание подключения компьютера к локальной сети…";
                    else
                    {
                        candidate=addresses[0];
                        // Any leftover state is cleared before the new start.
                        await StopAsync();
                        await StartAsync(candidate,addresses);
                    }
                }
                else await UpdateUsbAsync(addresses);
                await Task.Delay(3000,lifetime.Token);
            }
            catch(OperationCanceledException) when(lifetime.IsCancellationRequested) { break; }
            catch(Exception exception)
            {
                // If the chosen address vanished during startup, the loop waits and retries. Any
                // other failure is shown and ends the loop for good.
                if(candidate is not null&&!ServerProcess.LocalAddresses().Contains(candidate))
                {
                    Status="Ожидание подключения компьютера к локальной сети…";
                    try { await Task.Delay(3000,lifetime.Token); }
                    catch(OperationCanceledException) { break; }
                    continue;
                }
                Error=exception.Message; Status="Не удалось запустить просмотр"; break;
            }
            candidate=null;
        }
    }
    private string ServerLabel => "Сервер работает на "+activeAddress+":6608";
    internal bool ShouldRestartServer(string[] addresses)
        =>running&&!addresses.Contains(activeAddress);
    private async Task StartAsync(string host,string[] addresses)
    {
        Error="";Status="Запуск сервера…";
        try
        {
            await server.StartAsync(host,lifetime.Token);
            // running becomes true only after the server start succeeds. The catch handlers below
            // use this to decide whether to stop.
            activeAddress=host;running=true;
            Status=ServerLabel+". Ожидание регистраторов.";
            // Polling starts before groups load, so devices appear even if the group request is
            // slow.
            polling=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            pollTask=PollAsync(polling.Token);
            GroupEditor.Load(await server.GroupsAsync(polling.Token));
            UpdateGroupsAudio();
            await UpdateUsbAsync(addresses);
        }
        catch(OperationCanceledException) when(!lifetime.IsCancellationRequested)
        {
            if(running) await StopAsync();
            Status="Не удалось запустить сервер";
            throw new TimeoutException("Сервер не ответил за 12 секунд. "+server.LastLog);
        }
        catch
        {
            if(running) await StopAsync();
            Status="Не удалось запустить сервер";
            throw;
        }
    }

    public void Reconcile(DeviceInfo[] devices)
    {
        HashSet<string> ids=devices.Select(d=>d.Id).ToHashSet(StringComparer.Ordinal);
        // ToArray copies the matches first, so Cameras can be changed inside the loop.
        foreach(CameraViewModel camera in Cameras.Where(c=>!ids.Contains(c.Id)).ToArray())
        {
            // The selection is cleared before removal, so the setter detaches its handler and ends
            // any talk or call.
            if(SelectedCamera==camera) SelectedCamera=null;
            // The removed camera's frame is released.
            Cameras.Remove(camera);camera.ReplaceFrame(null);
        }
        foreach(DeviceInfo device in devices)
        {
            CameraViewModel? camera=Cameras.FirstOrDefault(c=>c.Id==device.Id);
            if(camera is null)
            {
                // A new camera gets the callbacks for toggling, selecting, answering calls and
                // recording.
                camera=new(device,ToggleAsync,c=>SelectedCamera=c,AnswerCallAsync,RecordAsync);
                Cameras.Add(camera);
            }
            else camera.Update(device);
        }
        GroupEditor.UpdateDevices(devices);
        Alarms.UpdateOnline(devices.Where(d=>d.Online).Select(d=>d.Id));
        Changed(nameof(Empty));Changed(nameof(CountLabel));
    }
    private async Task ToggleAsync(CameraViewModel camera)
    {
        // The polling token is preferred, so a server stop cancels the toggle. Without polling,
        // lifetime is used.
        CancellationToken token=polling?.Token??lifetime.Token;
        if(!running||token.IsCancellationRequested) return;
        // A per-camera semaphore serialises toggles, so two quick clicks do not race on Paused.
        await camera.StreamControl.WaitAsync(token);
        try
        {
            // The current Paused value is the request. For example, Paused=true asks the server to
            // stream, and Paused then becomes false.
            await server.SetStreamingAsync(camera.Id,camera.Paused,token);
            camera.Paused=!camera.Paused;
            // The camera is refreshed from its own fields with the new streaming state, so the
            // view updates before the next device poll.
            camera.Update(new(camera.Id,camera.Address,camera.Online,!camera.Paused,"",camera.PttStatus,camera.IncomingCallId,camera.GroupId,camera.GroupName,camera.GroupSpeak,camera.Recording,null,null));
        }
        finally { camera.StreamControl.Release(); }
    }
    private async Task RecordAsync(CameraViewModel camera)
    {
        CancellationToken token=polling?.Token??lifetime.Token;
        if(!running||token.IsCancellationRequested) return;
        // Recording is set to the opposite of its current state, then devices are refreshed to
        // show the result.
        await server.SetRecordingAsync(camera.Id,!camera.Recording,token);
        await RefreshDevicesAsync(token);
    }

    private async Task PollAsync(CancellationToken token)
    {
        // Tracks one in-flight frame request per camera, so a slow camera is not asked again until
        // it answers.
        Dictionary<CameraViewModel,Task> updates=[];
        Task discovery=Task.CompletedTask;Task alarms=Task.CompletedTask;
        // MinValue makes the first pass refresh devices and alarms at once.
        DateTime nextDiscovery=DateTime.MinValue,nextAlarms=DateTime.MinValue;
        try
        {
            while(!token.IsCancellationRequested)
            {
                try
                {
                    if(server.HasExited) throw new IOException("Сервер завершился. "+server.LastLog);
                    if(discovery.IsCompleted&&DateTime.UtcNow>=nextDiscovery)
                    {
                        discovery=RefreshDevicesAsync(token);
                        // The next refresh can start no sooner than one second after this one
                        // began, and only after it has finished.
                        nextDiscovery=DateTime.UtcNow.AddSeconds(1);
                    }
                    if(alarms.IsCompleted&&DateTime.UtcNow>=nextAlarms)
                    {
                        alarms=RefreshAlarmsAsync(token);
                        nextAlarms=DateTime.UtcNow.AddSeconds(3);
                    }
                    foreach(CameraViewModel camera in Cameras.Where(c=>c.Online&&!c.Paused))
                    {
                        if(!updates.TryGetValue(camera,out Task? update)||update.IsCompleted)
                            updates[camera]=PollCameraAsync(camera,token);
                    }
                    // Removed cameras are dropped from the map only after their last request
                    // finishes, so the finally block still waits for it.
                    foreach(CameraViewModel camera in updates.Keys.Where(c=>!Cameras.Contains(c)&&updates[c].IsCompleted).ToArray())
                        updates.Remove(camera);
                    Status=Cameras.Any(c=>c.Online)?ServerLabel:ServerLabel+". Ожидание регистраторов.";
                }
                catch(OperationCanceledException) when(token.IsCancellationRequested) { return; }
                catch(Exception exception)
                {
                    Error=exception.Message;
                    // When the server process has died, polling is torn down here instead of
                    // retrying.
                    if(server.HasExited)
                    {
                        // Cancelling polling also cancels the linked group-audio source. The null
                        // lets UpdateGroupsAudio start a new loop after a restart.
                        polling?.Cancel();groupsAudioCancellation=null;
                        running=false;
                        Status="Сервер завершился";
                        // Each camera is shown offline and reset to the default group until
                        // devices are listed again.
                        foreach(CameraViewModel camera in Cameras)
                            camera.Update(new(camera.Id,camera.Address,false,false,"Сервер недоступен",null,null,GroupsViewModel.DefaultId,"Основная",true,false,null,null));
                        await audioTask;
                        await server.StopAsync();
                        return;
                    }
                }
                // About a 20 ms tick, which sets how often frame requests are re-issued.
                try { await Task.Delay(20,token); }
                catch(OperationCanceledException) { return; }
            }
        }
        finally { await Task.WhenAll(updates.Values.Append(discovery).Append(alarms)); }
    }
    private async Task RefreshAlarmsAsync(CancellationToken token)
    {
        try { Alarms.Update(await server.AlarmsAsync(token),Cameras.Where(c=>c.Online).Select(c=>c.Id)); }
        catch(OperationCanceledException) when(token.IsCancellationRequested) {}
        catch(Exception exception) { Alarms.Error=exception.Message; }
    }
    private async Task RefreshDevicesAsync(CancellationToken token)
    {
        try
        {
            DeviceInfo[] devices=await server.DevicesAsync(token);
            // A result that arrives after cancellation is discarded rather than applied to
            // Cameras.
            token.ThrowIfCancellationRequested();
            Reconcile(devices);
            // A successful refresh clears any earlier error.
            Error="";
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested) {}
        catch(Exception exception) { Error=exception.Message; }
    }
    private async Task PollCameraAsync(CameraViewModel camera,CancellationToken token)
    {
        try
        {
            (byte[]? frame,string? tag)=await server.FrameAsync(camera.Id,camera.FrameTag,token);
            token.ThrowIfCancellationRequested();
            // The frame is dropped if the camera went offline, was paused or was removed while the
            // request was pending.
            if(!camera.Online||camera.Paused||!Cameras.Contains(camera)) return;
            // A frame comes with its tag, which is sent on the next request. No frame with a tag
            // keeps the current image, and neither clears it.
            if(frame is not null)
            {
                using(MemoryStream stream=new(frame))
                {
                    camera.ReplaceFrame(new Bitmap(stream));
                    camera.FrameTag=tag;
                }
            }
            else if(tag is null) camera.ReplaceFrame(null);
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested) {}
        catch(Exception exception) { camera.SetFrameError(exception.Message); }
    }

    public Task StopAsync()
    {
        // Concurrent callers share one stop that is already in progress.
        if(!stopTask.IsCompleted) return stopTask;
        return stopTask=StopCoreAsync();
    }
    private async Task UpdateUsbAsync(string[] addresses)
    {
        await usbGate.WaitAsync();
        try
        {
            if(closing) return;
            string networks=string.Join(", ",addresses);
            if(networks==activeNetworks) return;
            usbCancellation?.Cancel();
            await usbTask;
            usbCancellation?.Dispose();
            usbCancellation=null;
            activeNetworks=networks;
            // Without Wi-Fi settings, the networks are still recorded, so the next call with the
            // same addresses returns early.
            if(!wifiReady)
            {
                UsbStatus="Введите Wi-Fi ниже для настройки новых A11 по USB. Просмотр подключённых камер доступен.";
                return;
            }
            if(!running||polling is null||polling.IsCancellationRequested) return;
            // Provisioning needs exactly one local address, and it must be the one the server
            // listens on.
            if(addresses.Length!=1||addresses[0]!=activeAddress)
            {
                UsbStatus="У компьютера несколько сетевых адресов: "+networks
                    +". Адрес для A11 нельзя выбрать однозначно, поэтому настройка по USB отключена. Оставьте одно подключение к сети регистраторов.";
                return;
            }
            // Linked to polling, so a server stop or crash also ends the watcher.
            usbCancellation=CancellationTokenSource.CreateLinkedTokenSource(polling.Token);
            usbTask=ConfigureUsbAsync(activeAddress,usbCancellation.Token);
        }
        finally { usbGate.Release(); }
    }
    private async Task ConfigureUsbAsync(string host,CancellationToken token)
    {
        // The watcher's progress messages are written straight into UsbStatus.
        try { await watchUsb(host,message=>UsbStatus=message,token); }
        catch(OperationCanceledException) when(token.IsCancellationRequested) {}
        catch(Exception exception) { UsbStatus="Не удалось настроить USB: "+exception.Message; }
    }
    private async Task StopCoreAsync()
    {
        Status="Остановка сервера…";
        SelectedCamera=null;
        // Everything is cancelled first, so the WhenAll below does not wait on a live loop.
        polling?.Cancel();usbCancellation?.Cancel();StopTalk();groupsAudioCancellation?.Cancel();groupsAudioCancellation=null;
        await Task.WhenAll(pollTask,usbTask,audioTask,talkTask,groupsAudioTask);
        usbCancellation?.Dispose();usbCancellation=null;
        await server.StopAsync();
        polling?.Dispose();polling=null;
        SelectedCamera=null;
        foreach(CameraViewModel camera in Cameras) camera.ReplaceFrame(null);
        Cameras.Clear();
        Changed(nameof(Empty));Changed(nameof(CountLabel));
        // activeNetworks is reset so the next start re-evaluates USB even with the same addresses.
        running=false;activeNetworks="";
        Status="Сервер остановлен";
        UsbStatus="USB: ожидание готовности локального сервера.";
    }
    public async Task CloseAsync()
    {
        // Runs only once. Later calls return at once.
        if(closing) return;
        closing=true;
        // With closing set, UpdateAudio stops the camera audio before lifetime is cancelled.
        StopTalk();
        UpdateAudio();
        lifetime.Cancel();
        // A startup failure was already shown through Error, so it is not rethrown here.
        try { await startTask; }
        catch(Exception) { /* startup failure is already reported */ }
        try { await StopAsync(); }
        finally
        {
            await Recordings.StopAsync();
            // The password is cleared whether the stop succeeds or fails.
            WifiPassword="";
            Recordings.Dispose();
            Alarms.Dispose();server.Dispose();lifetime.Dispose();
        }
    }
}
