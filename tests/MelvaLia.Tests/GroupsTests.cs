/*
 * Builds a GroupsViewModel whose save callback keeps each submitted GroupConfig. It starts with
 * two groups, A11-0002 assigned to group 2, and three devices offered as members. Tests edit rows
 * and members, then read either the single saved snapshot or the Message and IsDirty state.
 */
using MelvaLia.Viewer;
using Xunit;

namespace MelvaLia.Tests;

// Job 6: the groups editor's save, cancel, delete and name rules.
public sealed class GroupsTests
{
    private readonly List<GroupConfig> saved = [];
    private readonly GroupsViewModel editor;

    public GroupsTests()
    {
        // The callback only records, so the number of saved configs shows whether validation let a
        // save through.
        editor = new(config => { saved.Add(config); return Task.CompletedTask; });
        editor.Load(new([new(1, "Основная", true, true), new(2, "Патруль", true, false)], new() { ["A11-0002"] = 2 }));
        editor.UpdateDevices([Device("A11-0001"), Device("A11-0002"), Device("A11-0003")]);
    }

    private static DeviceInfo Device(string id) => new(id, "192.0.2.10", true, true, "", null, null, 1, "Основная", true, false, null, null);
    private GroupRow Group(int id) => editor.Groups.Single(group => group.Id == id);
    private GroupMember Member(string id) => editor.Members.Single(member => member.Id == id);

    [Fact]
    public void SaveSendsTheEditedSnapshot()
    {
        // The new group takes id 3, the next after the loaded 1 and 2.
        editor.AddCommand.Execute(null);
        var added = editor.Selected!;
        added.Name = " Склад ";
        added.Listen = false;
        Member("A11-0001").Included = true;
        Member("A11-0002").Included = true;
        // A11-0002 is already assigned to group 2, and including it here raises a warning.
        Assert.True(Member("A11-0002").NoteWarning);
        editor.Selected = Group(1);
        // Switching to group 1 and excluding A11-0003 leaves that device with no group, saved as
        // 0.
        Member("A11-0003").Included = false;
        editor.SaveCommand.Execute(null);
        var config = Assert.Single(saved);
        // The saved name has its surrounding spaces trimmed.
        Assert.Equal(new IntercomGroup(3, "Склад", false, true), config.Groups.Single(group => group.Id == 3));
        Assert.Equal(new Dictionary<string, int> { ["A11-0001"] = 3, ["A11-0002"] = 3, ["A11-0003"] = 0 }, config.Members);
        Assert.False(editor.IsDirty);
        Assert.Equal("Группы сохранены", editor.Message);
    }

    [Fact]
    public void FailedSaveKeepsEditsAndCancelDropsThem()
    {
        // A failing save keeps the edit and the dirty flag and prefixes the error message. Cancel
        // then restores the loaded name.
        var failing = new GroupsViewModel(_ => throw new IOException("HTTP 400"));
        failing.Load(new([new(1, "Основная", true, true)], []));
        failing.Selected!.Name = "Смена";
        failing.SaveCommand.Execute(null);
        Assert.Equal("Не удалось сохранить группы: HTTP 400", failing.Message);
        Assert.True(failing.IsDirty);
        failing.CancelCommand.Execute(null);
        Assert.Equal("Основная", failing.Groups.Single().Name);
        Assert.False(failing.IsDirty);
    }

    [Fact]
    public void DeleteMovesMembersToTheMainGroupWhichCannotBeDeleted()
    {
        // Deleting group 2 moves the selection to group 1, which cannot be deleted. The second
        // delete changes nothing, and A11-0002 is saved under group 1.
        editor.Selected = Group(2);
        editor.DeleteCommand.Execute(null);
        Assert.Same(Group(1), editor.Selected);
        Assert.False(editor.CanDelete);
        editor.DeleteCommand.Execute(null);
        editor.SaveCommand.Execute(null);
        var config = Assert.Single(saved);
        Assert.Equal([1], config.Groups.Select(group => group.Id));
        Assert.Equal(1, config.Members["A11-0002"]);
    }

    [Fact]
    public void GroupNameMustHaveOneTo64Characters()
    {
        // A name of only spaces counts as empty and 65 characters is too many, while 64 is
        // allowed, so only the last attempt saves.
        Group(2).Name = "   ";
        editor.SaveCommand.Execute(null);
        Assert.Equal("Название группы должно содержать от 1 до 64 символов", editor.Message);
        Group(2).Name = new string('я', 65);
        editor.SaveCommand.Execute(null);
        Assert.Empty(saved);
        Group(2).Name = new string('я', 64);
        editor.SaveCommand.Execute(null);
        Assert.Single(saved);
    }
}
