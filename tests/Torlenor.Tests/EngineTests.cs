/*
 * Checks Engine's scheduling through a Fixture store and Fixture.Of, which lists a rule's
 * occurrences. The checks cover how many occurrences each repeat kind makes within a 90-day
 * horizon, holiday trips built from calendars, refused rules, and what editing or deleting a rule
 * does to its occurrences. They also cover time windows and readiness, repeated ringing, actions
 * and their history entries, and extending the horizon. Stamps are milliseconds, since Minute is
 * 60000. History is read newest first through history[0].
 */
using System;
using System.Linq;
using Xunit;
namespace Torlenor.Tests{
public class EngineTests{
 const long Minute=60000;
 [Fact]public void CreatesOccurrencesForEachRepeat(){var s=Fixture.NewStore();long limit=Engine.Days(Engine.Now(),90);
  // A one-off rule gets exactly one occurrence, whose id is the rule id, a colon, then firstDue.
  var once=Fixture.Save(s,Fixture.Task("体检"));Assert.Equal(new[]{once.id+":"+once.firstDue},Fixture.Of(s,once).Select(o=>o.id));
  // Daily means one occurrence per day in the 90-day horizon, so 90, and none later than the
  // limit.
  var daily=Fixture.Save(s,Fixture.Task("吃药","daily"));var days=Fixture.Of(s,daily);Assert.Equal(90,days.Count);Assert.True(days.All(o=>o.due<=limit));Assert.Equal(Engine.Days(daily.firstDue,1),days[1].due);
  // Two weekdays over about 12.9 weeks gives about 26. The 24–27 range allows for the weekday the
  // horizon starts on.
  var w=Fixture.Task("倒垃圾","weekly");w.weekdays=new[]{2,5}.ToList();Fixture.Save(s,w);var weeks=Fixture.Of(s,w);Assert.InRange(weeks.Count,24,27);
  Assert.True(weeks.All(o=>Engine.Date(o.due).DayOfWeek==DayOfWeek.Tuesday||Engine.Date(o.due).DayOfWeek==DayOfWeek.Friday));
  // Every 10 days within 90 days gives offsets 0, 10, … 80, which is 9 occurrences.
  var n=Fixture.Task("浇花","days");n.everyDays=10;Fixture.Save(s,n);Assert.Equal(9,Fixture.Of(s,n).Count);Assert.Equal(Engine.Days(n.firstDue,10),Fixture.Of(s,n)[1].due);
  // An "after" rule shows only its first occurrence. The next one appears only once this one is
  // done, as ActionsAreAppliedAndLogged shows.
  var after=Fixture.Task("换滤芯","after");after.everyDays=30;Fixture.Save(s,after);Assert.Single(Fixture.Of(s,after));}
 [Fact]public void CreatesFutureHolidayTrips(){var s=Fixture.NewStore();int year=DateTime.Today.Year+1;
  s.Change(d=>{d.calendars.Add(new Calendar{year=year,source="测试",holidays={new Holiday{id="national",name="国庆",start=year+"-10-01",end=year+"-10-07"},new Holiday{id="labour",name="劳动节",start=year+"-05-01",end=year+"-05-05"}}});
   // The calendar two years back also has a "national" holiday, but its dates are past, so it must
   // add no trips.
   d.calendars.Add(new Calendar{year=year-2,source="测试",holidays={new Holiday{id="national",name="国庆",start=(year-2)+"-10-01",end=(year-2)+"-10-07"}}});});
  // Departure is the holiday start shifted by departureOffset −1. The reminder comes leadDays
  // earlier, at timeMinutes 540, which is 09:00.
  var r=Fixture.Task("买车票","holiday");r.firstDue=1;r.holidayIds=new[]{"national"}.ToList();r.returnTrip=true;r.leadDays=14;r.departureOffset=-1;r.timeMinutes=540;Fixture.Save(s,r);
  var trips=Fixture.Of(s,r);Assert.Equal(2,trips.Count);
  // Holiday start 10-01 minus one day is 09-30, and minus 14 days is 09-16 at 09:00. The return
  // reminder falls on 09-22, which is 14 days before the 10-06 return in its detail. Labour Day is
  // not in holidayIds, so it adds nothing.
  Assert.Equal(new DateTime(year,9,16,9,0,0),Engine.Date(trips[0].due));Assert.Equal(new DateTime(year,9,22,9,0,0),Engine.Date(trips[1].due));
  Assert.Equal("国庆出发 "+year+"-09-30 · 提前 14 天",trips[0].detail);Assert.StartsWith("国庆返程 "+year+"-10-06",trips[1].detail);}
 [Fact]public void RefusesInvalidRules(){Assert.Throws<Exception>(()=>Engine.Validate(Fixture.Task(" ")));
  // A window whose start equals its end is refused.
  var window=Fixture.Task("喝水");window.windowStart=window.windowEnd=600;Assert.Throws<Exception>(()=>Engine.Validate(window));
  var weekly=Fixture.Task("开会","weekly");weekly.weekdays.Clear();Assert.Throws<Exception>(()=>Engine.Validate(weekly));}
 /// <summary>
 /// The third argument of Fixture.Save sets the starting quantity, here 30.
 /// </summary>
 [Fact]public void EditArchivesOldAndKeepsQuantity(){var s=Fixture.NewStore();var r=Fixture.Task("维生素","daily");r.quantityEnabled=true;r.quantityUnit="片";Fixture.Save(s,r,30);
  var first=Fixture.Of(s,r)[0];Fixture.Act(s,first.id,"done");
  // Saving a copy in place of r stands for an edit.
  var copy=Fixture.Copy(r);copy.title="维生素 D";Fixture.Save(s,copy,0,r);
  Assert.NotEqual(r.id,copy.id);Assert.True(s.data.state.rules.First(x=>x.id==r.id).archived);
  // The edit must archive the old rule under a new id and cancel its occurrences except the one
  // already done. The quantity id must carry over, so the balance stays at 30 − 1 = 29.
  Assert.True(Fixture.Of(s,r).All(o=>o.status==(o.id==first.id?"done":"cancelled")));Assert.Equal(r.quantityId,copy.quantityId);Assert.Equal(29,Quantity.Balance(s.data.state,copy));
  Assert.Equal(90,Fixture.Of(s,copy).Count(o=>o.status=="pending"));}
 [Fact]public void DeleteCancelsPendingOnly(){var s=Fixture.NewStore();var r=Fixture.Save(s,Fixture.Task("吃药","daily"));var done=Fixture.Of(s,r)[0].id;Fixture.Act(s,done,"done");
  // Ensure after archiving must not add occurrences for the archived rule. The count stays at 90,
  // and only the done one keeps its status.
  s.Change(d=>Engine.Archive(d,r.id));s.Change(d=>Engine.Ensure(d,Engine.Now()));
  Assert.Equal(90,Fixture.Of(s,r).Count);Assert.True(Fixture.Of(s,r).All(o=>o.status==(o.id==done?"done":"cancelled")));}
 /// <summary>
 /// The window 540–1020 minutes is 09:00–17:00.
 /// </summary>
 [Fact]public void WindowsAndReady(){var r=new Rule{id="r",windowStart=540,windowEnd=1020};
  // A time inside the window is kept. 07:00 moves to 09:00 the same day, and 18:00 moves to 09:00
  // the next day.
  Assert.Equal(Fixture.Local(1,10),Engine.Allowed(Fixture.Local(1,10),r));Assert.Equal(Fixture.Local(1,9),Engine.Allowed(Fixture.Local(1,7),r));Assert.Equal(Fixture.Local(2,9),Engine.Allowed(Fixture.Local(1,18),r));
  // 1320–360 is 22:00–06:00, a window that crosses midnight.
  var night=new Rule{id="n",windowStart=1320,windowEnd=360};
  // 23:00 and 05:00 both lie inside the night window, while noon is pushed to 22:00.
  Assert.Equal(Fixture.Local(1,23),Engine.Allowed(Fixture.Local(1,23),night));Assert.Equal(Fixture.Local(1,5),Engine.Allowed(Fixture.Local(1,5),night));Assert.Equal(Fixture.Local(1,22),Engine.Allowed(Fixture.Local(1,12),night));
  long now=Fixture.Local(1,12);var d=new Document();d.rules.Add(r);d.rules.Add(night);
  d.instances.Add(new Occurrence{id="a",ruleId="r",next=now-Minute});d.instances.Add(new Occurrence{id="b",ruleId="n",next=now-Minute});d.instances.Add(new Occurrence{id="c",ruleId="r",next=now+Minute});
  // At noon, "a" is due and inside its window. "b" is due but its night window is closed, and "c"
  // is not yet due.
  Assert.Equal(new[]{"a"},Engine.Ready(d,now).Select(o=>o.id));}
 [Fact]public void RingsAgainEachInterval(){var r=new Rule{intervalMinutes=30};long t0=Fixture.Local(1,10);var o=new Occurrence{next=t0};long now=t0+70*Minute;
  // With a 30-minute interval from t0 and now = t0+70, the slots are t0, t0+30 and t0+60, so
  // RingAt gives t0+60. If the last fire was t0+30, slot t0+60 has already passed, so it fires at
  // now. If the last fire was t0+60, the next is t0+90.
  Assert.Equal(t0+60*Minute,Engine.RingAt(o,r,now));Assert.Equal(now,Engine.NextFire(o,r,t0+30*Minute,now));Assert.Equal(t0+90*Minute,Engine.NextFire(o,r,t0+60*Minute,now));
  // Never fired (−1) and not yet due, so the first fire is the due time t0.
  Assert.Equal(t0,Engine.NextFire(o,r,-1,t0-Minute));
  Assert.Equal("已暂停",Engine.NextReminderText(new Occurrence{paused=true},r,-1,now));Assert.Equal("无（已完成）",Engine.NextReminderText(new Occurrence{status="done"},r,-1,now));
  // A skipped occurrence and an archived rule both read as ended.
  Assert.Equal("无（已结束）",Engine.NextReminderText(new Occurrence{status="skipped"},r,-1,now));Assert.Equal("无（已结束）",Engine.NextReminderText(o,new Rule{archived=true},-1,now));
  // A due reminder shows now's time followed by the "about to remind" tag.
  Assert.Equal(Engine.Date(now).ToString("yyyy-MM-dd HH:mm")+"（即将提醒）",Engine.NextReminderText(o,r,-1,now));}
 [Fact]public void ActionsAreAppliedAndLogged(){var s=Fixture.NewStore();var r=Fixture.Task("复诊","after");r.everyDays=7;Fixture.Save(s,r);var first=Fixture.Of(s,r)[0];
  // The follow-up id is the rule id with ":after:1". Its due time must be 7 days after the
  // completion, which lies between the stamps taken before and after.
  long before=Engine.Now();Fixture.Act(s,first.id,"done");Assert.Equal("done",first.status);var next=Fixture.Of(s,r).Single(o=>o.id==r.id+":after:1");Assert.InRange(next.due,Engine.Days(before,7),Engine.Days(Engine.Now(),7));Assert.Equal("已完成",s.data.state.history[0].action);
  // Skipping an occurrence that is already done must leave the document byte-for-byte the same.
  var state=Store.Json.Serialize(s.data.state);Engine.Act(s.data.state,first.id,"skip",Engine.Now());Assert.Equal(state,Store.Json.Serialize(s.data.state));
  // Pause is a toggle, and each press writes its own history entry.
  Fixture.Act(s,next.id,"pause");Assert.True(next.paused);Assert.Equal("暂停本次",s.data.state.history[0].action);
  Fixture.Act(s,next.id,"pause");Assert.False(next.paused);Assert.Equal("恢复提醒",s.data.state.history[0].action);
  // A snooze of 0 minutes falls back to 30.
  long now=Engine.Now();s.Change(d=>Engine.Act(d,next.id,"snooze",now,0));Assert.Equal(now+30*Minute,next.next);Assert.StartsWith("推迟至 ",s.data.state.history[0].action);
  s.Change(d=>Engine.Act(d,next.id,"snooze",now,90));Assert.Equal(now+90*Minute,next.next);
  // 10081 minutes is one more than a week (7 × 24 × 60 = 10080) and is refused.
  Assert.Throws<Exception>(()=>Fixture.Act(s,next.id,"snooze",10081));Fixture.Act(s,next.id,"skip");Assert.Equal("skipped",Fixture.Of(s,r)[1].status);Assert.Equal("跳过本次",s.data.state.history[0].action);}
 [Fact]public void ExtendingAddsLaterDaysOnce(){var s=Fixture.NewStore();var r=Fixture.Save(s,Fixture.Task("吃药","daily"));
  // Extending the horizon 60 days further must add exactly the missing days, 90 + 60 = 150, with
  // no id repeated.
  s.Change(d=>{Engine.Ensure(d,Engine.Stamp(DateTime.Now.AddDays(60)));Engine.ValidateDocument(d);});var all=Fixture.Of(s,r);
  Assert.Equal(150,all.Count);Assert.Equal(all.Count,all.Select(o=>o.id).Distinct().Count());Assert.True(all.Last().due>Engine.Days(Engine.Now(),140));}
}}
