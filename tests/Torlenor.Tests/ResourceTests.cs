/*
 * Checks that the files the program needs at start are embedded, and that the tones are copied
 * next to the binary. It parses the embedded MainWindow.xaml and checks that every element Desktop
 * looks up by name exists with the expected type.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
namespace Torlenor.Tests{
public class ResourceTests{
 /// <summary>Each element that Desktop finds by name, under the type that its Find casts to.</summary>
 static readonly string[][] Named={new[]{"Image","BrandIcon"},
  new[]{"Button","TodayButton","UpcomingButton","AllButton","CalendarButton","CompletedButton","HistoryButton","AddButton","ImportButton","ExportButton","SyncButton","AccountButton","ExitButton","PreviousPeriod","NextPeriod","ReturnToday","MonthMode","WeekMode","DayMode"},
  new[]{"TextBox","SearchBox"},new[]{"CheckBox","ShowCompleted"},new[]{"TextBlock","DateLabel","PageTitle","SummaryLabel","ListHint","PeriodLabel","AccountLabel","SyncLabel","StatusLabel"},
  new[]{"StackPanel","MiniCalendar","CalendarTools","ViewModes","DetailHost"},new[]{"Grid","ContentHost"}};
 /// <summary>
 /// Resource names carry no namespace prefix, so they are looked up by bare file name.
 /// </summary>
 [Fact]public void StartResourcesAreBuiltIn(){var asm=typeof(Engine).Assembly;Assert.Subset(asm.GetManifestResourceNames().ToHashSet(),new[]{"MainWindow.xaml","Brand.png","Privacy.txt"}.ToHashSet());
  XElement root;using(var s=asm.GetManifestResourceStream("MainWindow.xaml"))root=XElement.Load(s);XNamespace x="http://schemas.microsoft.com/winfx/2006/xaml";
  Assert.Equal("Window",root.Name.LocalName);Assert.Equal("Grid",root.Elements().Single().Name.LocalName);Assert.Equal("Microsoft YaHei UI",(string)root.Attribute("FontFamily"));
  // Maps each x:Name to its element's local name. A name missing from the XAML makes names[name]
  // throw and fails the test.
  var names=root.Descendants().Where(e=>e.Attribute(x+"Name")!=null).ToDictionary(e=>(string)e.Attribute(x+"Name"),e=>e.Name.LocalName);
  // group[0] is the expected type, and the rest of each row are the names that must have it.
  foreach(var group in Named)foreach(var name in group.Skip(1))Assert.Equal(group[0],names[name]);
  using(var s=new StreamReader(asm.GetManifestResourceStream("Privacy.txt")))Assert.Contains("新加坡",s.ReadToEnd());
  // Each tone must have a .wav under a tones folder in the test's base directory. The tone name is
  // the failure message.
  foreach(var tone in Engine.Tones)Assert.True(File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"tones",tone+".wav")),tone);}
}}
