/*
 * Tracks a consumable count per rule as a ledger of History rows inside the document; the balance
 * is the rounded sum of their deltas. Completing and undoing an occurrence form a numbered
 * sequence: odd numbers are deductions and even numbers are undos. Their ids are "q:instance:seq",
 * so replaying an event adds nothing. Reconcile, run over a whole document, rebuilds undo amounts
 * and brings occurrence statuses in line with the ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Torlenor{
public static class Quantity{
 /// <summary>
 /// Allows at most three decimals with a 0.0001 tolerance: 1.2345 gives 1234.5 against 1234 and is
 /// rejected. positive also rejects zero.
 /// </summary>
 public static double Number(double n,bool positive=false){if(double.IsNaN(n)||double.IsInfinity(n)||Math.Abs(n)>1e9||(positive&&n<=0)||Math.Abs(n*1000-Math.Round(n*1000))>0.0001)throw new Exception("数量最多三位小数，绝对值不超过十亿；每次扣减和补充须大于0");return Math.Round(n,3);}
 public static string Fmt(double n){return n.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);}
 /// <summary>
 /// Sorted by time and then ordinal id, so equal timestamps still give a fixed order.
 /// </summary>
 public static List<History> Rows(Document d,Rule r){if(string.IsNullOrEmpty(r.quantityId))return new List<History>();return d.history.Where(h=>h.quantityId==r.quantityId).OrderBy(h=>h.at).ThenBy(h=>h.id,StringComparer.Ordinal).ToList();}
 public static double Balance(Document d,Rule r){return Math.Round(Rows(d,r).Sum(h=>h.quantityDelta),3);}
 public static string Text(Document d,Rule r){double n=Balance(d,r);return (n<0?"待核对 ":"余")+Fmt(n)+r.quantityUnit;}
 /// <summary>
 /// Sequence 0 rows (initial, add, adjust) never count as an occurrence's last step.
 /// </summary>
 public static History Last(Document d,string id){return d.history.Where(h=>h.quantityInstance==id&&h.quantitySequence>0).OrderByDescending(h=>h.quantitySequence).FirstOrDefault();}
 public static void Validate(Rule r){if(!r.quantityEnabled)return;if(string.IsNullOrWhiteSpace(r.quantityUnit)||r.quantityUnit.Length>12)throw new Exception("单位须为1—12字");Number(r.quantityPerDone,true);if(Number(r.quantityRefill)<0)throw new Exception("常用补充数量不能为负数");}
 /// <summary>
 /// An existing id makes this a no-op, so the initial row appears at most once per quantityId. Rows
 /// go to the front; Rows re-sorts by time.
 /// </summary>
 public static void Event(Document d,Rule r,string kind,double delta,long now,string instance="",int seq=0){string id=seq>0?"q:"+instance+":"+seq:kind=="initial"?"qi:"+r.quantityId:Engine.Id();if(d.history.Any(h=>h.id==id))return;string action=kind=="initial"?"初始数量":kind=="complete"?"完成扣减":kind=="undo"?"撤销完成":kind=="add"?"补充数量":"校准数量";d.history.Insert(0,new History{id=id,title=r.title,action=action+" "+(delta>0?"+":"")+Fmt(delta)+r.quantityUnit,at=now,quantityId=r.quantityId,quantityKind=kind,quantityDelta=Number(delta),quantityInstance=instance,quantitySequence=seq});}
 /// <summary>
 /// quantityId falls back to the rule id, or a new id if the rule has none.
 /// </summary>
 public static void Setup(Document d,Rule r,double initial,long now){if(!r.quantityEnabled)return;Validate(r);if(string.IsNullOrEmpty(r.quantityId))r.quantityId=string.IsNullOrEmpty(r.id)?Engine.Id():r.id;if(Rows(d,r).Any(h=>h.quantityKind=="initial"))return;Number(initial);if(initial<0)throw new Exception("初始数量不能为负数");Event(d,r,"initial",initial,now);}
 /// <summary>
 /// Skips when the last step is an odd deduction. Complete gives 1, undo 2, complete again 3.
 /// </summary>
 public static void Complete(Document d,Occurrence o,Rule r,long now){if(!r.quantityEnabled||string.IsNullOrEmpty(r.quantityId))return;History last=Last(d,o.id);if(last!=null&&last.quantitySequence%2==1)return;Event(d,r,"complete",-r.quantityPerDone,now,o.id,last==null?1:last.quantitySequence+1);}
 /// <summary>
 /// adjust records the difference to the target: balance 4.5 adjusted to 3 records -1.5. Both kinds
 /// refuse negative values, and an unknown rule id throws from First.
 /// </summary>
 public static void Change(Document d,string id,string kind,double value,long now){Rule r=d.rules.First(x=>x.id==id);if(!r.quantityEnabled||string.IsNullOrEmpty(r.quantityId))throw new Exception("请先启用数量管理");if(kind!="add"&&kind!="adjust")throw new Exception("数量操作无效");Number(value,kind=="add");if(value<0)throw new Exception("实际数量不能为负数");Event(d,r,kind,kind=="adjust"?Math.Round(value-Balance(d,r),3):value,now);}
 /// <summary>
 /// Reverses the exact recorded deduction and reopens the occurrence at now plus the interval. A
 /// pending "after" successor is cancelled, and undo is refused once that successor is done.
 /// </summary>
 public static void Undo(Document d,string id,long now){Occurrence o=d.instances.First(x=>x.id==id);Rule r=d.rules.First(x=>x.id==o.ruleId);History last=Last(d,id);if(o.status!="done"||last==null||last.quantitySequence%2!=1)throw new Exception("本次没有可撤销的数量扣减");if(r.archived)throw new Exception("原任务已修改或删除，请通过当前任务校准数量");Occurrence cont=d.instances.FirstOrDefault(x=>x.id==Engine.AfterId(r,o));if(r.repeat=="after"&&cont!=null&&cont.status=="done")throw new Exception("后续任务已完成，请通过校准数量修正");Event(d,r,"undo",-last.quantityDelta,now,id,last.quantitySequence+1);o.status="pending";o.paused=false;o.next=Engine.Allowed(now+r.intervalMinutes*60000L,r);o.revision++;if(r.repeat=="after"&&cont!=null&&cont.status=="pending")cont.status="cancelled";}
 /// <summary>
 /// First, each undo is reset to the negated deduction before it, so the two still cancel if
 /// amounts changed elsewhere. Then an odd last step marks the occurrence done. An even step
 /// reopens a done occurrence, or cancels it if the rule is archived. An "after" successor is
 /// cancelled or restored to match, with its due date recomputed from the deduction time.
 /// </summary>
 public static void Reconcile(Document d){foreach(History h in d.history.Where(x=>x.quantitySequence>0&&x.quantitySequence%2==0)){History c=d.history.FirstOrDefault(x=>x.id=="q:"+h.quantityInstance+":"+(h.quantitySequence-1));if(c!=null)h.quantityDelta=-c.quantityDelta;}foreach(Occurrence o in d.instances){History last=Last(d,o.id);if(last==null)continue;Rule r=d.rules.First(x=>x.id==o.ruleId);bool done=last.quantitySequence%2==1;if(done&&o.status=="pending")o.status="done";if(!done&&o.status=="done"){o.status=r.archived?"cancelled":"pending";o.paused=false;o.next=Engine.Allowed(last.at+r.intervalMinutes*60000L,r);}if(r.repeat=="after"&&!r.archived){Occurrence c=d.instances.FirstOrDefault(x=>x.id==Engine.AfterId(r,o));if(c!=null){if(!done&&c.status=="pending")c.status="cancelled";else if(done&&c.status=="cancelled"){c.status="pending";c.due=Engine.Days(last.at,r.everyDays);c.next=Engine.Allowed(c.due,r);}}}}}
 /// <summary>
 /// Runs the balance forward from the oldest row, then reverses so the newest comes first: initial
 /// 10 then complete -1 reads "10 → 9" above "0 → 10".
 /// </summary>
 public static List<string> History(Document d,Rule r){double bal=0;List<string> lines=new List<string>();foreach(History h in Rows(d,r)){double before=bal;bal=Math.Round(bal+h.quantityDelta,3);lines.Add(Engine.Date(h.at).ToString("yyyy-MM-dd HH:mm")+"  "+h.action+"\n"+Fmt(before)+" → "+Fmt(bal)+r.quantityUnit);}lines.Reverse();return lines;}
}}
