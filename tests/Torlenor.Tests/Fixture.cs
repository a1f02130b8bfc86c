using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Torlenor.Tests{
/// <summary>Calls the engine the way Desktop's handlers do, on a Store in a new temp folder.</summary>
static class Fixture{
 public static string Folder(){return Path.Combine(Path.GetTempPath(),"torlenor-test-"+Engine.Id());}
 public static Store NewStore(){return new Store(Path.Combine(Folder(),"guest.json"));}
 public static Rule Task(string title,string repeat="once"){return new Rule{title=title,repeat=repeat,firstDue=Engine.Now()+3600000};}
 /// <summary>Edit's save: validate, set up the quantity, archive the original, add the copy under a new id.</summary>
 public static Rule Save(Store s,Rule r,double initial=0,Rule original=null){Engine.Validate(r);long now=Engine.Now();s.Change(d=>{Quantity.Setup(d,r,initial,now);if(original!=null)Engine.Archive(d,original.id);r.id=Engine.Id();r.archived=false;d.rules.Add(r);Engine.Ensure(d,now);Engine.Log(d,r.title,"保存提醒",now);});return r;}
 public static Rule Copy(Rule r){return Store.Json.Deserialize<Rule>(Store.Json.Serialize(r));}
 public static List<Occurrence> Of(Store s,Rule r){return s.data.state.instances.Where(o=>o.ruleId==r.id).OrderBy(o=>o.due).ToList();}
 public static void Act(Store s,string id,string action,int minutes=0){s.Change(d=>Engine.Act(d,id,action,Engine.Now(),minutes));}
 public static long Local(int day,int hour,int minute=0){return Engine.Stamp(new DateTime(2030,1,day,hour,minute,0,DateTimeKind.Local));}
}}
