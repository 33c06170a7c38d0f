/*
 * View models for editing intercom groups and for choosing which device ids belong to each group.
 * GroupRow wraps one group and calls a shared change callback whenever Name, Listen or Speak
 * really changes. GroupMember computes its checkbox and note text by asking the owning
 * GroupsViewModel for the working and saved assignments. GroupsViewModel holds the working
 * assignment dictionary, the last saved snapshot and the latest device list. Every edit goes
 * through Modified, which refreshes the members and raises the bindings' change notices.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace MelvaLia.Viewer;

public sealed class GroupRow : Observable
{
    private string name;
    private bool listen;
    private bool speak;
    private readonly Action changed;
    private bool selected;
    private string summary="";
    public GroupRow(IntercomGroup group, Action changed, Action<GroupRow> pick)
    {
        Id=group.Id; name=group.Name; listen=group.Listen; speak=group.Speak;
        this.changed=changed;
        // Picking only passes this row to the callback, and the error handler ignores failures.
        PickCommand=new AsyncCommand(()=>{pick(this);return Task.CompletedTask;},_=>{});
    }
    public int Id{get;}
    public bool IsSelected{get=>selected;set=>Set(ref selected,value);}
    public string Summary{get=>summary;set=>Set(ref summary,value);}
    public System.Windows.Input.ICommand PickCommand{get;}
    public bool IsDefault=>Id==GroupsViewModel.DefaultId;
    /// <summary>
    /// The change callback runs only when the value really differs, so assigning the current value
    /// does not mark the table modified.
    /// </summary>
    public string Name{get=>name;set{if(value!=name){Set(ref name,value);changed();}}}
    public bool Listen{get=>listen;set{if(value!=listen){Set(ref listen,value);changed();}}}
    public bool Speak{get=>speak;set{if(value!=speak){Set(ref speak,value);changed();}}}
    /// <summary>
    /// The name is trimmed here, so surrounding spaces neither make the table dirty nor count
    /// toward the length check in SaveAsync.
    /// </summary>
    public IntercomGroup Snapshot()=>new(Id,Name.Trim(),Listen,Speak);
}

public sealed class GroupMember : Observable
{
    private readonly GroupsViewModel owner;
    private DeviceInfo? device;
    public GroupMember(string id,GroupsViewModel owner){Id=id;this.owner=owner;}
    public string Id{get;}
    public string Address=>device?.Address??"Нет связи";
    public bool Online=>device?.Online??false;
    /// <summary>
    /// Reads true when this id's working group matches the selected group; setting it goes through
    /// Assign, which may ignore the request.
    /// </summary>
    public bool Included{get=>owner.Selected?.Id==owner.GroupOf(Id);set=>owner.Assign(Id,value);}
    /// <summary>
    /// Warns when the id now sits in the selected group but was saved elsewhere, e.g. saved in
    /// group 1 and now assigned to group 3 while group 3 is selected.
    /// </summary>
    public bool NoteWarning=>Included&&owner.SavedGroupOf(Id)!=owner.GroupOf(Id);
    public string Note=>NoteWarning?"Перейдёт из «"+owner.GroupName(owner.SavedGroupOf(Id))+"»":
        Included?(Online?"В сети":"Нет связи"):owner.GroupName(owner.GroupOf(Id));
    public void Refresh(DeviceInfo? value){device=value;Refresh();}
    /// <summary>
    /// Every derived property depends on owner state rather than on this object's fields, so all of
    /// them are re-announced together.
    /// </summary>
    public void Refresh(){Changed(nameof(Address));Changed(nameof(Online));Changed(nameof(Included));
        Changed(nameof(Note));Changed(nameof(NoteWarning));}
}

// Edits several groups and file-only members in one table. Save validates one complete
// snapshot before passing it on. Cancel replaces the edits with the saved snapshot.
public sealed class GroupsViewModel : Observable
{
    public const int DefaultId=1;
    private readonly Func<GroupConfig,Task> save;
    private GroupRow? selected;
    private bool busy;
    private bool loaded;
    /// <summary>
    /// Until Load runs, this default holds one group and no members, and loaded stays false, so
    /// nothing can be edited.
    /// </summary>
    private GroupConfig saved=new(new[]{new IntercomGroup(DefaultId,"Основная",true,true)},[]);
    private Dictionary<string,int> assignments=[];
    private Dictionary<string,DeviceInfo> devices=[];
    private string message="";
    public ObservableCollection<GroupRow> Groups{get;}=[];
    public ObservableCollection<GroupMember> Members{get;}=[];
    public GroupsViewModel(Func<GroupConfig,Task> save)
    {
        this.save=save;
        AddCommand=new AsyncCommand(()=>{Add();return Task.CompletedTask;},Fail);
        DeleteCommand=new AsyncCommand(()=>{Delete();return Task.CompletedTask;},Fail);
        CancelCommand=new AsyncCommand(()=>{if(!busy)Load(saved);return Task.CompletedTask;},Fail);
        SaveCommand=new AsyncCommand(SaveAsync,Fail);
    }
    public System.Windows.Input.ICommand AddCommand{get;}
    public System.Windows.Input.ICommand DeleteCommand{get;}
    public System.Windows.Input.ICommand CancelCommand{get;}
    public System.Windows.Input.ICommand SaveCommand{get;}
    public bool Empty=>Members.Count==0;
    public bool IsEditable=>loaded&&!busy;
    public bool CanDelete=>IsEditable&&Selected is not null&&Selected.Id!=DefaultId;
    /// <summary>
    /// Both sides come from Snapshot, which orders groups by id and members ordinally, so ordering
    /// alone never makes the table dirty.
    /// </summary>
    public bool IsDirty=>JsonSerializer.Serialize(Snapshot())!=
                         JsonSerializer.Serialize(saved);
    public string Message{get=>message;private set=>Set(ref message,value);}
    public string MemberCount=>$"{Members.Count(m=>m.Included)} из {Members.Count}";
    /// <summary>
    /// The old row's flag is cleared before the new one is set, and then every member is refreshed,
    /// because Included and Note depend on the selection.
    /// </summary>
    public GroupRow? Selected{get=>selected;set{if(selected is not null)selected.IsSelected=false;Set(ref selected,value);
        if(selected is not null)selected.IsSelected=true;
        foreach(var m in Members)m.Refresh();Changed(nameof(MemberCount));Changed(nameof(CanDelete));}}
    /// <summary>
    /// An id missing from the dictionary counts as a member of the default group.
    /// </summary>
    public int SavedGroupOf(string id)=>saved.Members.GetValueOrDefault(id,DefaultId);
    public int GroupOf(string id)=>assignments.GetValueOrDefault(id,DefaultId);
    /// <summary>
    /// Ids without a row, such as the 0 that Assign can write, get the fallback name.
    /// </summary>
    public string GroupName(int id)=>Groups.FirstOrDefault(g=>g.Id==id)?.Name??"Без группы";
    public GroupConfig Snapshot()=>new(Groups.Select(g=>g.Snapshot()).OrderBy(g=>g.Id).ToArray(),
        assignments.OrderBy(p=>p.Key,StringComparer.Ordinal).ToDictionary(p=>p.Key,p=>p.Value));
    public void Load(GroupConfig value)
    {
        // A new dictionary is built, so edits do not touch the caller's config.
        assignments=new(value.Members);
        Groups.Clear();
        foreach(var g in value.Groups.OrderBy(g=>g.Id))
            Groups.Add(new GroupRow(g,Modified,row=>Selected=row));
        // saved is taken from Snapshot after the rebuild so that it has the same normalized form
        // as later snapshots; UpdateDevices adds rows for the newly loaded ids.
        saved=Snapshot();loaded=true;Selected=Groups.FirstOrDefault();UpdateDevices(devices.Values.ToArray());Message=""; Notify();
    }
    public void UpdateDevices(DeviceInfo[] values)
    {
        devices=values.ToDictionary(d=>d.Id);
        // This is the union of connected device ids and assigned ids, sorted ordinally; an id
        // known only from assignments gets a row with no device.
        var ids=devices.Keys.Concat(assignments.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // Keep rows that still exist and file-only orphans.
        foreach(var member in Members.Where(m=>!ids.Contains(m.Id)).ToArray())Members.Remove(member);
        // Existing rows are reused and new rows are appended, so after an update the rows may not
        // follow the sorted order.
        foreach(var id in ids){var row=Members.FirstOrDefault(m=>m.Id==id);if(row is null){row=new GroupMember(id,this);Members.Add(row);}
            row.Refresh(devices.GetValueOrDefault(id));}
        RefreshSummaries();Changed(nameof(MemberCount));Changed(nameof(Empty));
    }
    internal void Assign(string id,bool included)
    {
        if(!IsEditable||Selected is null||included==(GroupOf(id)==Selected.Id))return;
        // Unchecking moves the id to the default group; when the default group itself is selected,
        // the id gets 0, shown as no group.
        assignments[id]=included?Selected.Id:Selected.Id==DefaultId?0:DefaultId;Modified();
    }
    private void Add()
    {
        if(!IsEditable)return;
        if(Groups.Count>=64){Message="Достигнут предел числа групп";return;}
        // This picks the lowest free id from 2 to 255, so the ids of deleted groups are reused;
        // FirstOrDefault yields 0 when none is free.
        var id=Enumerable.Range(DefaultId+1,254).FirstOrDefault(n=>Groups.All(g=>g.Id!=n));
        if(id==0){Message="Достигнут предел числа групп";return;}
        var row=new GroupRow(new(id,"Новая группа",true,true),Modified,row=>Selected=row);Groups.Add(row);
        Selected=row;Modified();
    }
    private void Delete()
    {
        if(!CanDelete||Selected is null)return;var id=Selected.Id;
        // Members of the deleted group fall back to the default group before the row is removed.
        foreach(var key in assignments.Where(p=>p.Value==id).Select(p=>p.Key).ToArray())assignments[key]=DefaultId;
        Groups.Remove(Selected);Selected=Groups.First(g=>g.Id==DefaultId);Modified();
    }
    private async Task SaveAsync()
    {
        if(!IsEditable)return;var value=Snapshot();
        if(value.Groups.Any(g=>string.IsNullOrWhiteSpace(g.Name)||g.Name.Length>64)){Message="Название группы должно содержать от 1 до 64 символов";return;}
        busy=true;Notify();
        // After a successful save, Load makes value the new baseline; if save throws, Load is
        // skipped and the finally block still clears busy.
        try{await save(value);Load(value);Message="Группы сохранены";}
        finally{busy=false;Notify();}
    }
    private void Modified()
    {
        Message="Изменения применятся после сохранения";
        foreach(var member in Members)member.Refresh(); Notify();
    }
    private void RefreshSummaries()
    {foreach(var g in Groups)g.Summary="Регистраторов: "+Members.Count(m=>GroupOf(m.Id)==g.Id);}
    private void Notify(){RefreshSummaries();Changed(nameof(IsDirty));Changed(nameof(IsEditable));Changed(nameof(CanDelete));Changed(nameof(MemberCount));}
    private void Fail(Exception e)=>Message="Не удалось сохранить группы: "+e.Message;
}
