/*
 * Checks Store's file handling and Engine's import checks. It covers saving with a backup,
 * refusing a file of another version without touching it, rolling back a Change that throws, and
 * document and calendar validation. It also checks that the welcome choice persists per folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
namespace Torlenor.Tests{
public class StoreTests{
 /// <summary>
 /// The first save has nothing earlier to back up, so no .bak file exists yet.
 /// </summary>
 [Fact]public void SavesKeepsBackupAndReadsBack(){var s=Fixture.NewStore();Fixture.Save(s,Fixture.Task("交水费"));Assert.True(File.Exists(s.path));Assert.False(File.Exists(s.path+".bak"));
  // The second save leaves a .bak file. Reopening the path must give the same data as in memory.
  Fixture.Save(s,Fixture.Task("交电费"));Assert.True(File.Exists(s.path+".bak"));Assert.Equal(Store.Json.Serialize(s.data),Store.Json.Serialize(new Store(s.path).data));}
 [Fact]public void RefusesOtherVersionAndKeepsFile(){var file=Path.Combine(Fixture.Folder(),"guest.json");Directory.CreateDirectory(Path.GetDirectoryName(file));const string old="{\"state\":{\"version\":2,\"rules\":[]}}";File.WriteAllText(file,old);
  // The version-2 file is refused on load and must keep its exact text.
  Assert.Throws<Exception>(()=>new Store(file));Assert.Equal(old,File.ReadAllText(file));}
 [Fact]public void FailedChangeRestoresEnvelope(){var s=Fixture.NewStore();Fixture.Save(s,Fixture.Task("交水费"));var before=Store.Json.Serialize(s.data);var saved=File.ReadAllText(s.path);
  // The delegate changes both the document and the envelope's delivered map before throwing. The
  // original exception type must reach the caller.
  Assert.Throws<InvalidOperationException>(()=>s.Change(d=>{d.rules.Clear();s.data.delivered["x"]=1;throw new InvalidOperationException();}));
  // Both the in-memory envelope and the file on disk must be as before the failed Change.
  Assert.Equal(before,Store.Json.Serialize(s.data));Assert.Equal(saved,File.ReadAllText(s.path));}
 [Fact]public void ExportPassesImportValidation(){var s=Fixture.NewStore();var r=Fixture.Save(s,Fixture.Task("吃药","daily"));Fixture.Act(s,Fixture.Of(s,r)[0].id,"done");
  // Each call of export makes a fresh deep copy, so every bad case below starts from a valid
  // document.
  Func<Document> export=()=>Store.Json.Deserialize<Document>(Store.Json.Serialize(s.data.state));Engine.ValidateDocument(export());
  // instances[1] exists because a daily rule has 90 occurrences. An unknown status is refused.
  var bad=export();bad.instances[1].status="lost";Assert.Throws<Exception>(()=>Engine.ValidateDocument(bad));
  bad=export();bad.instances[1].id=bad.instances[0].id;Assert.Throws<Exception>(()=>Engine.ValidateDocument(bad));
  // An occurrence whose ruleId matches no rule is refused.
  bad=export();bad.instances[0].ruleId="missing";Assert.Throws<Exception>(()=>Engine.ValidateDocument(bad));}
 [Fact]public void CalendarRules(){Func<string,string,string,Calendar> cal=(id,start,end)=>new Calendar{year=2031,source="国务院办公厅",holidays={new Holiday{id=id,name="国庆",start=start,end=end}}};
  Engine.ValidateCalendar(cal("national","2031-10-01","2031-10-07"));
  // Dates outside the calendar's year are refused.
  Assert.Throws<Exception>(()=>Engine.ValidateCalendar(cal("national","2030-10-01","2030-10-07")));
  Assert.Throws<Exception>(()=>Engine.ValidateCalendar(cal("national","2031-10-07","2031-10-01")));
  // A holiday spanning 22 days is refused.
  Assert.Throws<Exception>(()=>Engine.ValidateCalendar(cal("national","2031-10-01","2031-10-22")));
  // Holiday ids outside the known set are refused.
  Assert.Throws<Exception>(()=>Engine.ValidateCalendar(cal("bastille","2031-10-01","2031-10-07")));
  // The same holiday listed twice is refused.
  var twice=cal("national","2031-10-01","2031-10-07");twice.holidays.Add(twice.holidays[0]);Assert.Throws<Exception>(()=>Engine.ValidateCalendar(twice));}
 /// <summary>
 /// The chosen mode must persist, so a new Cloud on the same folder no longer needs the welcome
 /// step.
 /// </summary>
 [Fact]public void WelcomeUntilModeChosen(){var dir=Fixture.Folder();Assert.True(new Cloud(dir).NeedsWelcome);new Cloud(dir).ChooseMode();Assert.False(new Cloud(dir).NeedsWelcome);}
}}
