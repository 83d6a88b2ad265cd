using System.Text.Json;
using Xunit;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// The server's JSON, in the shapes it sends, read into the models through AppJsonSerializerContext.GalteVan.
/// </summary>
public class ServerJsonTests
{
    private static readonly DateTime When = new(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    private static readonly long FileTime = When.ToFileTimeUtc();

    private static T Read<T>(string json) =>
        JsonSerializer.Deserialize(json, (System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>)AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(T)))!;

    [Fact]
    public void UserList_ReadsNumbersAsBoolsAndFileTimes()
    {
        var users = Read<User[]>($$$"""
            [{"id":"5","type":2,"name":"Sales","status":1,"department":"3","use_photo":"1","photo_id":7,
              "work_state":1,"work_state_start":"{{{FileTime}}}","work_state_end":"0","sex":0}]
            """);

        var user = Assert.Single(users);
        Assert.Equal((5L, UserType.Department, WorkState.Vacation), (user.Id, user.Type, user.WorkState));
        Assert.True(user.Status && user.UsePhoto);
        Assert.False(user.Sex);
        Assert.Equal(When, user.WorkStateStart);
        Assert.Equal(default, user.WorkStateEnd);
    }

    [Fact]
    public void Chat_ReadsAssignedMapAndMessageArraysWithAttachments()
    {
        var chat = Read<Chat>($$$"""
            {"id":9,"status":1,"group_id":2,"author_id":0,"name":"Visitor","date64":"{{{When.Ticks}}}","joined":"1",
             "assigned":{"5":"Ann","8":{"name":"Bob"}},"last_tid":"130","count":2,"messages":[
               [0,"{{{FileTime}}}",0,0,"Visitor",0,null,"Hi",[{"id":11,"name":"a.png","mime":"image/png","size":10,"type":1,"preview":{"width":64,"height":48}}],null],
               [1,{{{FileTime}}},1,5,"Ann",8,"Bob","",null,[{"id":8,"name":"Bob","action":1}]]]}
            """);

        Assert.Equal((When, 130L, true), (chat.Date, chat.LastTid, chat.Joined));
        Assert.Equal(new[] { (5L, 0, "Ann"), (8L, 1, "Bob") }, chat.Assigned.Select(a => (a.Id, a.Order, a.Name)));
        var (text, system) = (chat.Messages[0], chat.Messages[1]);
        Assert.Equal((When, "Hi", false), (text.CreatedAt, text.Message, text.IsSystemMessage));
        Assert.Equal((64, 48), (text.Attachments[0].Preview.Width, text.Attachments[0].Preview.Height));
        Assert.True(system.IsSystemMessage);
        Assert.Equal((8L, ChatMessageUserAction.Added), (system.Users[0].Id, system.Users[0].Action));

        // As ChatService maps it: a public chat (group 2) whose participants leave out the current user.
        var info = new ChatInfo(new User { Id = 8 }, chat.Id, chat.Status, chat.AuthorId, chat.AuthorName, chat.GroupId, chat.Topic,
            chat.Date, chat.Assigned.Select(a => a.Id), chat.LastTid, chat.Messages, false, chat.Joined, null, null);
        Assert.True(info.IsPublic && info.IsInvolved && info.HasNewMessages);
        Assert.Equal(new[] { 5L }, info.ParticipantIds);
        Assert.False(info.AddMessages([text], null));
    }

    [Fact]
    public void HistoryResult_ReadsTicksFlagsAndCategoryFromNumberString()
    {
        var result = Read<HistoryResult>($$$"""
            {"history":[{"tid":"140","date":"{{{When.Ticks}}}","flags":2,"module_id":19,"type_id":"1","record_id":"9",
                         "data":{"category":"5","is_author":"0","is_priority":1}}],
             "next_tid":"141","modules":{"19":[{"id":9,"status":4,"assigned":[],"last_tid":140,"messages":[]}]}}
            """);

        var item = Assert.Single(result.History);
        Assert.Equal((140L, When, EventFlags.Delete), (item.Tid, item.Date, item.Flags));
        Assert.Equal(EmailCategory.Closed | EmailCategory.Spam, item.Data.Category);
        Assert.True(item.Data.IsPriority && !item.Data.IsAuthor);
        var chat = Assert.Single(result.Modules.ChatModuleItems);
        Assert.Equal((141L, ChatStatus.Closed, 0), (result.NextTid, chat.Status, chat.Assigned.Length));
    }

    [Fact]
    public void CallsJournal_ReadsFileTimesCloseResultAndDirection()
    {
        var calls = Read<CallsJournalItem[]>($$$"""
            [{"id":"3","state":0,"close_result":8,"time_reg":"{{{FileTime}}}","time_start":"{{{FileTime}}}","time_end":"0",
              "duration_text":"00:10","record":"0","parts":[{"type":1,"number":"101","module_id":1,"id":5,"name":"Ann"},
              {"type":2,"number":"+100200","module_id":0,"id":0}]}]
            """);

        var call = Assert.Single(calls);
        Assert.Equal((CallClosedResult.Busy, When, false), (call.CloseResult, call.TimeReg, call.Record));
        Assert.Equal(ParticipantType.PSTN, call.Parts![1].Type);
        Assert.False(call.IsIncomingCall(5));
        Assert.True(call.IsIncomingCall(6));
    }
}
