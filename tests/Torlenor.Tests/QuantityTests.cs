/*
 * Checks Quantity's stock count for rules with quantityEnabled: deducting on completion, adding
 * and setting the balance, undoing a completion, rebuilding from records, and the number limits.
 * Most tests build a pill rule through Pills and drive it with Fixture.Act. They then read the
 * balance and the newest history entries.
 */
using System;
using System.Linq;
using Xunit;
namespace Torlenor.Tests{
public class QuantityTests{
 /// <summary>
 /// Pills makes a quantity-tracked rule in pills with everyDays 1, and Fixture.Save starts it at
 /// the initial balance.
 /// </summary>
 static Rule Pills(Store s,string repeat="daily",double initial=10){var r=Fixture.Task("吃药",repeat);r.quantityEnabled=true;r.quantityUnit="片";r.everyDays=1;return Fixture.Save(s,r,initial);}
 /// <summary>
 /// A second Setup with 99 must not replace the balance of 10 that was already set.
 /// </summary>
 [Fact]public void DoneDeductsOnceAndIsNotLogged(){var s=Fixture.NewStore();var r=Pills(s);s.Change(d=>Quantity.Setup(d,r,99,Engine.Now()));Assert.Equal(10,Quantity.Balance(s.data.state,r));
  // Completing deducts 1, giving 9. Only the deduction entry is logged, with no separate
  // "completed" entry.
  var o=Fixture.Of(s,r)[0];Fixture.Act(s,o.id,"done");Assert.Equal(9,Quantity.Balance(s.data.state,r));Assert.Equal("完成扣减 -1片",s.data.state.history[0].action);Assert.DoesNotContain(s.data.state.history,h=>h.action=="已完成");
  // Calling Complete again on an occurrence already done must not deduct a second time.
  s.Change(d=>Quantity.Complete(d,d.instances.First(x=>x.id==o.id),r,Engine.Now()));Assert.Equal(9,Quantity.Balance(s.data.state,r));Assert.Equal("余9片",Quantity.Text(s.data.state,r));}
 [Fact]public void AddAndAdjust(){var s=Fixture.NewStore();var r=Pills(s);s.Change(d=>Quantity.Change(d,r.id,"add",2.5,Engine.Now()));Assert.Equal(12.5,Quantity.Balance(s.data.state,r));
  // "adjust" sets the balance outright, so 12.5 → 5 is logged as a delta of −7.5.
  s.Change(d=>Quantity.Change(d,r.id,"adjust",5,Engine.Now()));Assert.Equal(5,Quantity.Balance(s.data.state,r));Assert.Equal(-7.5,s.data.state.history[0].quantityDelta);
  // Adding zero and adjusting to a negative value are both refused.
  Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Change(d,r.id,"add",0,Engine.Now())));Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Change(d,r.id,"adjust",-1,Engine.Now())));
  var plain=Fixture.Save(s,Fixture.Task("散步"));Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Change(d,plain.id,"add",1,Engine.Now())));
  // Three lines, newest first: the adjust, then the add, then the initial 0 → 10.
  var lines=Quantity.History(s.data.state,r);Assert.Equal(3,lines.Count);Assert.EndsWith("12.5 → 5片",lines[0]);Assert.EndsWith("0 → 10片",lines[2]);}
 [Fact]public void UndoRestoresAndCancelsFollowUp(){var s=Fixture.NewStore();var r=Pills(s,"after");var o=Fixture.Of(s,r)[0];
  // Undo on an occurrence that is not done is refused.
  Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Undo(d,o.id,Engine.Now())));
  Fixture.Act(s,o.id,"done");Assert.Equal(9,Quantity.Balance(s.data.state,r));s.Change(d=>Quantity.Undo(d,o.id,Engine.Now()));
  // Undo returns the pill, puts the occurrence back to pending and cancels the follow-up that the
  // completion made.
  Assert.Equal(10,Quantity.Balance(s.data.state,r));Assert.Equal(new[]{"pending","cancelled"},Fixture.Of(s,r).Select(x=>x.status));
  Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Undo(d,o.id,Engine.Now())));
  // Completing again leaves two occurrences, with the follow-up pending.
  Fixture.Act(s,o.id,"done");Assert.Equal(new[]{"done","pending"},Fixture.Of(s,r).Select(x=>x.status));Fixture.Act(s,Fixture.Of(s,r)[1].id,"done");
  // Once the follow-up is also done, undoing the first is refused. The balance stays 10 − 2 = 8.
  Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Undo(d,o.id,Engine.Now())));Assert.Equal(8,Quantity.Balance(s.data.state,r));}
 /// <summary>
 /// After archiving, undo is refused and the balance stays at 9.
 /// </summary>
 [Fact]public void UndoRefusedOnArchivedRule(){var s=Fixture.NewStore();var r=Pills(s);var o=Fixture.Of(s,r)[0];Fixture.Act(s,o.id,"done");s.Change(d=>Engine.Archive(d,r.id));
  Assert.Throws<Exception>(()=>s.Change(d=>Quantity.Undo(d,o.id,Engine.Now())));Assert.Equal(9,Quantity.Balance(s.data.state,r));}
 [Fact]public void ReconcileRebuildsFromRecords(){var s=Fixture.NewStore();var r=Pills(s,"after");var o=Fixture.Of(s,r)[0];Fixture.Act(s,o.id,"done");s.Change(d=>Quantity.Undo(d,o.id,Engine.Now()));
  // The undo record is tampered with and the status reset by hand. Reconcile must rebuild both
  // from the remaining records.
  s.Change(d=>{d.history.First(h=>h.quantityKind=="undo").quantityDelta=5;d.instances.First(x=>x.id==o.id).status="done";Quantity.Reconcile(d);});
  Assert.Equal(10,Quantity.Balance(s.data.state,r));Assert.Equal("pending",Fixture.Of(s,r)[0].status);
  // Without the undo record, Reconcile treats the completion as standing: the occurrence is done
  // and its follow-up is pending again.
  s.Change(d=>{d.history.RemoveAll(h=>h.quantityKind=="undo");Quantity.Reconcile(d);});Assert.Equal(new[]{"done","pending"},Fixture.Of(s,r).Select(x=>x.status));}
 /// <summary>
 /// Values with up to three decimals and a magnitude up to 1e9 pass unchanged.
 /// </summary>
 [Fact]public void NumberLimits(){Assert.Equal(1.234,Quantity.Number(1.234));Assert.Equal(-1e9,Quantity.Number(-1e9));
  foreach(var bad in new[]{1.2345,double.NaN,double.PositiveInfinity,1e9+1})Assert.Throws<Exception>(()=>Quantity.Number(bad));
  // With the second argument true, zero is refused.
  Assert.Throws<Exception>(()=>Quantity.Number(0,true));}
}}
