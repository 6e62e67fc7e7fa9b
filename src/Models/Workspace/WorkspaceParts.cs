/*
 * Holds the workspace model: a map grid built from two axes, the 2D and 3D scatter plot settings,
 * signal catalog entries and saved log profiles. It also has a static helper that turns a user
 * formula into text `DataTable.Compute` can run. Most classes raise `PropertyChanged` from their
 * setters, and some also raise the derived title or summary properties that depend on them. The
 * formula helper works in this order: it rewrites C-style operators, then folds the supported math
 * calls inside-out into plain numbers. Tokens written as `[name]` are passed through unchanged or
 * swapped out by the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace FuelMapTuner.Models.Workspace { public sealed class GridDefinition : INotifyPropertyChanged { public const string MainId="Grid0"; string _id=MainId,_description="",_rowFilter=""; AxisDefinition _axisX=new AxisDefinition{AxisRole=AxisRole.X}; AxisDefinition _axisY=new AxisDefinition{AxisRole=AxisRole.Y}; bool _reverseY, _reverseX;
/// <summary>
/// A blank or whitespace value falls back to `MainId`, and any other value is trimmed, so `" Grid2
/// "` is stored as `"Grid2"`. `Label` and `Summary` are raised as well because both are built from
/// the id, and all three fire even when the value did not change.
/// </summary>
public string Id { get=>_id; set { _id=string.IsNullOrWhiteSpace(value)?MainId:value.Trim(); Raise(); Raise(nameof(Label)); Raise(nameof(Summary)); } }
public string Description { get=>_description; set { _description=value ?? ""; Raise(); Raise(nameof(Label)); Raise(nameof(Summary)); } }
// Just the ID when there is no description, otherwise "<id> (desc)".
public string Label => _description.Trim().Length==0 ? _id : _id + " (" + _description.Trim() + ")";
/// <summary>
/// A null axis is replaced with a fresh one, and the role is forced to X even on an axis passed in
/// as Y. This changes the caller's object. Only `AxisX` is raised here, so `Width`, `Height` and
/// `Summary` need `RefreshSummary`.
/// </summary>
public AxisDefinition AxisX { get=>_axisX; set { _axisX=value ?? new AxisDefinition{AxisRole=AxisRole.X}; _axisX.AxisRole=AxisRole.X; Raise(); } }
public AxisDefinition AxisY { get=>_axisY; set { _axisY=value ?? new AxisDefinition{AxisRole=AxisRole.Y}; _axisY.AxisRole=AxisRole.Y; Raise(); } }
/// <summary>
/// The notification fires only on a real change. With `DefaultValue(false)`, `XmlSerializer` leaves
/// out the element when the flag is false.
/// </summary>
[DefaultValue(false)] public bool ReverseY { get=>_reverseY; set { if(_reverseY!=value){_reverseY=value;Raise();} } }
[DefaultValue(false)] public bool ReverseX { get=>_reverseX; set { if(_reverseX!=value){_reverseX=value;Raise();} } }
[DefaultValue("")] public string RowFilter { get=>_rowFilter; set { _rowFilter=value ?? ""; Raise(); } }
/// <summary>
/// The match ignores case, so an id of `"grid0"` also counts as the main grid.
/// </summary>
public bool IsMain => string.Equals(_id, MainId, StringComparison.OrdinalIgnoreCase);
/// <summary>
/// The sizes are the breakpoint counts, so 16 X breakpoints and 12 Y breakpoints give a 16×12 grid.
/// </summary>
public int Width => _axisX.Breakpoints.Count; public int Height => _axisY.Breakpoints.Count;
/// <summary>
/// For example, label `"Grid0 (VE)"` with X channel `"RPM"`, a blank Y channel and the 16×12 axes
/// gives `"Grid0 (VE): RPM × ? (16×12)"`.
/// </summary>
public string Summary => $"{Label}: {Show(_axisX.ChannelId)} × {Show(_axisY.ChannelId)} ({Width}×{Height})";
/// <summary>
/// The grid does not watch the axes, so changes to a channel or the breakpoints inside them only
/// reach bindings when this is called.
/// </summary>
public void RefreshSummary()=>Raise(nameof(Summary));
static string Show(string id)=>string.IsNullOrWhiteSpace(id)?"?":id; public override string ToString()=>Summary;
public event PropertyChangedEventHandler? PropertyChanged; void Raise([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name)); } }

namespace FuelMapTuner.Models.Workspace { public static class MapFormulaEvaluator { static readonly Regex TokenRegex = new Regex(@"\[(?<name>[^\]]+)\]", RegexOptions.Compiled);
/// <summary>
/// Blank input comes back as is, with null turned into "". Operators are normalised before
/// functions are folded, so the call arguments are already in `DataTable` syntax.
/// </summary>
public static string PrepareExpressionForDataTable(string? formula){ if(string.IsNullOrWhiteSpace(formula)) return formula ?? string.Empty; return ResolveSupportedFunctions(NormalizeOperators(formula));}
/// <summary>
/// Names are trimmed, blanks are dropped and duplicates are removed ignoring case, keeping the
/// first spelling: `"[RPM]*2+[rpm]+[ MAP ]"` gives `RPM`, `MAP`.
/// </summary>
public static IReadOnlyList<string> ExtractTokenNames(string? formula){ if(string.IsNullOrWhiteSpace(formula)) return Array.Empty<string>(); return TokenRegex.Matches(formula).Cast<Match>().Select(m=>m.Groups["name"].Value.Trim()).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
/// <summary>
/// Every token becomes 1 before the expression is prepared and computed, so this only proves the
/// text parses and evaluates with all inputs equal to 1. The computed value is discarded, and any
/// exception message is returned as the error.
/// </summary>
public static bool TryValidate(string? formula, out string error){ error=""; if(string.IsNullOrWhiteSpace(formula)){error="Formula is blank.";return false;} try{ string probe=ReplaceTokens(formula,_=>"1"); probe=PrepareExpressionForDataTable(probe); var table=new System.Data.DataTable(); table.Compute(probe,""); return true;}catch(Exception ex){ error=ex.Message; return false; } }
/// <summary>
/// The callback receives the trimmed name, and its return value replaces the whole bracketed token,
/// brackets included.
/// </summary>
static string ReplaceTokens(string formula, Func<string,string> replaceToken)=>TokenRegex.Replace(formula,m=>{ var name=m.Groups["name"].Value.Trim(); return replaceToken(name);});
/// <summary>
/// For example, `"[a]==1 &amp;&amp; [b]!=2"` becomes `"[a]=1  AND  [b]&lt;&gt;2"`. The logical
/// words are padded with spaces so they never join the neighbouring text.
/// </summary>
static string NormalizeOperators(string expr)=>expr.Replace("||"," OR ").Replace("&&"," AND ").Replace("==","=").Replace("!=","<>");
/// <summary>
/// The scan copies non-letter characters one by one and reads identifiers as a letter followed by
/// letters, digits or `_`. An identifier directly followed by a balanced `(...)` has its inner text
/// resolved first, so nested calls fold from the inside out. If a call can be evaluated, its
/// numeric text replaces the whole call; otherwise the call is kept with its resolved inner text.
/// For example, `"pow(abs(-2),3)*[x]"` → inner `"2,3"` → `"8*[x]"`. A call on a token such as
/// `sqrt([MAP])` cannot be computed here and stays as written.
/// </summary>
static string ResolveSupportedFunctions(string expr){ if(string.IsNullOrWhiteSpace(expr)) return expr; var sb=new System.Text.StringBuilder(); int i=0; while(i<expr.Length){ if(!char.IsLetter(expr[i])){ sb.Append(expr[i]); i++; continue; } int start=i; while(i<expr.Length && (char.IsLetter(expr[i])||char.IsDigit(expr[i])||expr[i]=='_')) i++; if(i<expr.Length&&expr[i]=='('){ string func=expr.Substring(start,i-start); int open=i; int close=FindMatchingParenthesis(expr,open); if(close>open){ var innerRaw=expr.Substring(open+1,close-open-1); string inner=ResolveSupportedFunctions(innerRaw); if(TryEvaluateSupportedFunction(func,inner,out string repl)) sb.Append(repl); else {sb.Append(func);sb.Append('(');sb.Append(inner);sb.Append(')');} i=close+1; continue; } } sb.Append(expr,start,i-start);} return sb.ToString(); }
/// <summary>
/// The depth starts at zero on the opening parenthesis itself. -1 means the text ran out before the
/// depth came back to zero.
/// </summary>
static int FindMatchingParenthesis(string expr, int openParenIndex){ int depth=0; for(int i=openParenIndex;i<expr.Length;i++){ if(expr[i]=='(')depth++; else if(expr[i]==')'){depth--; if(depth==0)return i;}} return -1; }
/// <summary>
/// Empty arguments are dropped before any count check, so `"pow(2,,3)"` is treated as two
/// arguments.
/// </summary>
static bool TryEvaluateSupportedFunction(string functionName, string innerExpression, out string replacement){ replacement=string.Empty; var args=SplitTopLevelArguments(innerExpression).Select(arg=>arg.Trim()).Where(arg=>!string.IsNullOrWhiteSpace(arg)).ToList();
 // Fails for an index past the argument list or an argument that does not compute to a finite
 // number.
 bool TryArg(int index, out double value){ value=0; return index<args.Count && TryEvaluateNumericExpression(args[index], out value); }
 double result;
 // Function names are matched after trimming and ignoring case, so `ABS(...)` folds the same as
 // `abs(...)`.
 switch(functionName.Trim().ToLowerInvariant()){
 case "abs": if(args.Count!=1 || !TryArg(0,out var ax))return false; result=Math.Abs(ax); break;
 // A negative argument is rejected, so the call is left in the text instead of becoming NaN.
 case "sqrt": if(args.Count!=1 || !TryArg(0,out var sx) || sx<0)return false; result=Math.Sqrt(sx); break;
 // Midpoints round away from zero, so `round(2.5)` gives 3. The digits argument is itself rounded
 // and then clamped to 0..15, so `round(x,20)` uses 15 and `round(x,-1)` uses 0.
 case "round": if(args.Count==1){ if(!TryArg(0,out var rx))return false; result=Math.Round(rx,MidpointRounding.AwayFromZero);} else if(args.Count==2 && TryArg(0,out var ry) && TryArg(1,out var rd)){ int dp=Math.Clamp((int)Math.Round(rd,MidpointRounding.AwayFromZero),0,15); result=Math.Round(ry,dp,MidpointRounding.AwayFromZero);} else return false; break;
 case "floor": if(args.Count!=1 || !TryArg(0,out var fx))return false; result=Math.Floor(fx); break;
 case "ceil": case "ceiling": if(args.Count!=1 || !TryArg(0,out var cx))return false; result=Math.Ceiling(cx); break;
 // `Math.Sin` and `Math.Cos` take radians.
 case "sin": if(args.Count!=1 || !TryArg(0,out var nx))return false; result=Math.Sin(nx); break;
 case "cos": if(args.Count!=1 || !TryArg(0,out var ox))return false; result=Math.Cos(ox); break;
 // With one argument this is the natural log. With two, the arguments are the value and then the
 // base, and both must be positive with a base other than 1.
 case "log": if(args.Count==1){ if(!TryArg(0,out var lx) || lx<=0)return false; result=Math.Log(lx);} else if(args.Count==2 && TryArg(0,out var logValue) && TryArg(1,out var logBase) && logValue>0 && logBase>0 && logBase!=1){ result=Math.Log(logValue,logBase);} else return false; break;
 case "pow": if(args.Count!=2 || !TryArg(0,out var pb) || !TryArg(1,out var pe))return false; result=Math.Pow(pb,pe); break;
 default: return false; }
 // Overflowing results such as `pow(10,400)`, which gives infinity, are rejected so the call stays
 // as text.
 if(double.IsNaN(result)||double.IsInfinity(result)) return false;
 // The invariant culture and a fixed-point pattern keep a `.` decimal point and never produce an
 // exponent. 3 becomes `"3"`, 0.5 becomes `"0.5"`, and anything below about 1e-16 becomes `"0"`.
 replacement=result.ToString("0.################",System.Globalization.CultureInfo.InvariantCulture); return true; }
/// <summary>
/// Commas inside nested parentheses do not split, so `"2,(3,4)"` gives `"2"` and `"(3,4)"`. An
/// empty string still yields one empty entry.
/// </summary>
static List<string> SplitTopLevelArguments(string expression){ var args=new List<string>(); int start=0,depth=0; for(int i=0;i<expression.Length;i++){ if(expression[i]=='(')depth++; else if(expression[i]==')')depth--; else if(expression[i]==',' && depth==0){ args.Add(expression.Substring(start,i-start)); start=i+1; } } args.Add(expression.Substring(start)); return args; }
/// <summary>
/// The argument goes back through `PrepareExpressionForDataTable`, so it may contain further
/// supported calls. Any exception, or a NaN or infinite result, counts as failure.
/// </summary>
static bool TryEvaluateNumericExpression(string expr,out double result){ result=0; try{ var prepared=PrepareExpressionForDataTable(expr); var obj=new System.Data.DataTable().Compute(prepared,""); result=Convert.ToDouble(obj,System.Globalization.CultureInfo.InvariantCulture); return !(double.IsNaN(result)||double.IsInfinity(result)); }catch{return false;} }
}}

namespace FuelMapTuner.Models.Workspace { public sealed class ScatterPlot3DDefinition : INotifyPropertyChanged { string _name="3D Plot", _xChannelId, _yChannelId, _zChannelId, _colorChannelId; double _xMin,_xMax,_yMin,_yMax,_zMin,_zMax,_colorMin,_colorMax,_xDisplayScale=1,_yDisplayScale=1,_zDisplayScale=1,_xDisplayOffset,_yDisplayOffset,_zDisplayOffset; int _pointSize=3;
/// <summary>
/// All four axes start in auto-scale. Every min/max pair starts at 0, and each display scale starts
/// at 1 with its offset at 0.
/// </summary>
bool _xAutoScale=true,_yAutoScale=true,_zAutoScale=true,_colorAutoScale=true;
/// <summary>
/// Name turns null into "", but the channel id setters below store null as given.
/// </summary>
public string Name { get=>_name; set=>Set(ref _name,value ?? ""); }
public string XChannelId { get=>_xChannelId; set=>Set(ref _xChannelId,value); }
public string YChannelId { get=>_yChannelId; set=>Set(ref _yChannelId,value); }
public string ZChannelId { get=>_zChannelId; set=>Set(ref _zChannelId,value); }
public string ColorChannelId { get=>_colorChannelId; set=>Set(ref _colorChannelId,value); }
public bool XAutoScale { get=>_xAutoScale; set=>Set(ref _xAutoScale,value); }
public bool YAutoScale { get=>_yAutoScale; set=>Set(ref _yAutoScale,value); }
public bool ZAutoScale { get=>_zAutoScale; set=>Set(ref _zAutoScale,value); }
public bool ColorAutoScale { get=>_colorAutoScale; set=>Set(ref _colorAutoScale,value); }
public double XDisplayScale { get=>_xDisplayScale; set=>Set(ref _xDisplayScale,value); }
public double XDisplayOffset { get=>_xDisplayOffset; set=>Set(ref _xDisplayOffset,value); }
public double YDisplayScale { get=>_yDisplayScale; set=>Set(ref _yDisplayScale,value); }
public double YDisplayOffset { get=>_yDisplayOffset; set=>Set(ref _yDisplayOffset,value); }
public double ZDisplayScale { get=>_zDisplayScale; set=>Set(ref _zDisplayScale,value); }
public double ZDisplayOffset { get=>_zDisplayOffset; set=>Set(ref _zDisplayOffset,value); }
public double XMin { get=>_xMin; set=>Set(ref _xMin,value); }
public double XMax { get=>_xMax; set=>Set(ref _xMax,value); }
public double YMin { get=>_yMin; set=>Set(ref _yMin,value); }
public double YMax { get=>_yMax; set=>Set(ref _yMax,value); }
public double ZMin { get=>_zMin; set=>Set(ref _zMin,value); }
public double ZMax { get=>_zMax; set=>Set(ref _zMax,value); }
public double ColorMin { get=>_colorMin; set=>Set(ref _colorMin,value); }
public double ColorMax { get=>_colorMax; set=>Set(ref _colorMax,value); }
/// <summary>
/// The value is clamped before the change check, so 0 is stored as 1 and 25 as 10.
/// </summary>
public int PointSize { get=>_pointSize; set=>Set(ref _pointSize,Math.Clamp(value,1,10)); }
/// <summary>
/// `XmlSerializer` skips this computed title.
/// </summary>
[System.Xml.Serialization.XmlIgnore]
public string DisplayTitle { get { if(string.IsNullOrWhiteSpace(XChannelId)||string.IsNullOrWhiteSpace(YChannelId)||string.IsNullOrWhiteSpace(ZChannelId)) return string.IsNullOrWhiteSpace(Name)?"Unconfigured 3D plot":Name; var t=XChannelId+" / "+YChannelId+" / "+ZChannelId; if(!string.IsNullOrWhiteSpace(ColorChannelId))t+="  (colour: "+ColorChannelId+")"; return t; } }
/// <summary>
/// The equality check suppresses events for unchanged values. The title depends on the properties
/// listed in the `is` pattern, which are matched by their caller-member names, so renaming one of
/// those properties without updating the strings stops `DisplayTitle` updates.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged; void Set<T>(ref T field,T value,[System.Runtime.CompilerServices.CallerMemberName]string? name=null){ if(Equals(field,value))return; field=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name)); if(name is "Name"or"XChannelId"or"YChannelId"or"ZChannelId"or"ColorChannelId")PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(DisplayTitle))); }
}}

namespace FuelMapTuner.Models.Workspace { public sealed class ScatterPlotDefinition : INotifyPropertyChanged { string _name="New Plot",_xChannelId,_yChannelId,_zChannelId; double _xMin,_xMax,_yMin,_yMax,_zMin,_zMax,_xDisplayScale=1,_yDisplayScale=1,_zDisplayScale=1,_xDisplayOffset,_yDisplayOffset,_zDisplayOffset; int _pointSize=2; ScatterColorMode _colorMode; bool _showMapBinGrid; bool _xAutoScale=true,_yAutoScale=true,_zAutoScale=true;
public string Name { get=>_name; set=>Set(ref _name,value ?? ""); }
public string XChannelId { get=>_xChannelId; set=>Set(ref _xChannelId,value); }
public string YChannelId { get=>_yChannelId; set=>Set(ref _yChannelId,value); }
public string ZChannelId { get=>_zChannelId; set=>Set(ref _zChannelId,value); }
public bool XAutoScale { get=>_xAutoScale; set=>Set(ref _xAutoScale,value); }
public bool YAutoScale { get=>_yAutoScale; set=>Set(ref _yAutoScale,value); }
public bool ZAutoScale { get=>_zAutoScale; set=>Set(ref _zAutoScale,value); }
public double XDisplayScale { get=>_xDisplayScale; set=>Set(ref _xDisplayScale,value); }
public double XDisplayOffset { get=>_xDisplayOffset; set=>Set(ref _xDisplayOffset,value); }
public double YDisplayScale { get=>_yDisplayScale; set=>Set(ref _yDisplayScale,value); }
public double YDisplayOffset { get=>_yDisplayOffset; set=>Set(ref _yDisplayOffset,value); }
public double ZDisplayScale { get=>_zDisplayScale; set=>Set(ref _zDisplayScale,value); }
public double ZDisplayOffset { get=>_zDisplayOffset; set=>Set(ref _zDisplayOffset,value); }
public double XMin { get=>_xMin; set=>Set(ref _xMin,value); }
public double XMax { get=>_xMax; set=>Set(ref _xMax,value); }
public double YMin { get=>_yMin; set=>Set(ref _yMin,value); }
public double YMax { get=>_yMax; set=>Set(ref _yMax,value); }
public double ZMin { get=>_zMin; set=>Set(ref _zMin,value); }
public double ZMax { get=>_zMax; set=>Set(ref _zMax,value); }
/// <summary>
/// The same 1..10 clamp applies here, but the default point size is 2.
/// </summary>
public int PointSize { get=>_pointSize; set=>Set(ref _pointSize,Math.Clamp(value,1,10)); }
/// <summary>
/// Starts at the enum's zero value, since the field is never assigned.
/// </summary>
public ScatterColorMode ColorMode { get=>_colorMode; set=>Set(ref _colorMode,value); }
// Overlays the analysis map's bin grid.
public bool ShowMapBinGrid { get=>_showMapBinGrid; set=>Set(ref _showMapBinGrid,value); }
[System.Xml.Serialization.XmlIgnore]
public string DisplayTitle { get { if(string.IsNullOrWhiteSpace(XChannelId)||string.IsNullOrWhiteSpace(YChannelId)) return string.IsNullOrWhiteSpace(Name)?"Unconfigured plot":Name; return string.IsNullOrWhiteSpace(ZChannelId)?YChannelId+" vs "+XChannelId:YChannelId+" vs "+XChannelId+" vs "+ZChannelId; } }
/// <summary>
/// Changes to `ColorMode` and `ShowMapBinGrid` do not raise `DisplayTitle`, because neither appears
/// in the title.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged; void Set<T>(ref T field,T value,[System.Runtime.CompilerServices.CallerMemberName]string? name=null){ if(Equals(field,value))return; field=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name)); if(name is "Name"or"XChannelId"or"YChannelId"or"ZChannelId")PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(DisplayTitle))); }
}}

namespace FuelMapTuner.Models.Workspace { public sealed class SignalDefinition : System.ComponentModel.INotifyPropertyChanged { string _id="", _name="", _description="", _quantity="", _unit="", _category="";
 /// <summary>
 /// The string setters turn null into "" and raise even when unchanged. `Aliases`, the typical
 /// range, `BuiltIn` and `Numbered` are plain auto-properties that raise nothing.
 /// </summary>
 public string Id{get=>_id;set{_id=value??"";Raise();}} public string Name{get=>_name;set{_name=value??"";Raise();}} public string Description{get=>_description;set{_description=value??"";Raise();}} public string Quantity{get=>_quantity;set{_quantity=value??"";Raise();}} public string Unit{get=>_unit;set{_unit=value??"";Raise();}} public string Category{get=>_category;set{_category=value??"";Raise();}} [System.Xml.Serialization.XmlArray] public System.Collections.Generic.List<string> Aliases { get; set; } = new(); public System.Nullable<double> TypicalMin { get; set; } public System.Nullable<double> TypicalMax { get; set; } public bool BuiltIn { get; set; } public bool Numbered { get; set; }

    // Multi-instance ("_N") entries: BaseId/Instance on a generated instance point back
    // to the catalog entry it was made from.
    string _baseId = "";
    /// <summary>
    /// An empty `_baseId` falls back to `Id`, so a catalog entry is its own base. Both properties
    /// are `XmlIgnore`, so a loaded entry has `BaseId` equal to `Id` and `Instance` 0.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore] public string BaseId { get => string.IsNullOrEmpty(_baseId) ? Id : _baseId; set => _baseId = value ?? ""; }
    [System.Xml.Serialization.XmlIgnore] public int Instance { get; set; }
    /// <summary>
    /// With `Id` `"EGT"`, `Name` `"Exhaust temp"` and `n` 2, this gives `"EGT_2"` and `"Exhaust
    /// temp 2"`, with base `"EGT"` and instance 2. Aliases, learned aliases and `Numbered` are not
    /// carried over.
    /// </summary>
    public SignalDefinition MakeInstance(int n) => new SignalDefinition { Id = $"{Id}_{n}", Name = $"{Name} {n}", Description = Description, Quantity = Quantity, Unit = Unit, Category = Category, TypicalMin = TypicalMin, TypicalMax = TypicalMax, BuiltIn = BuiltIn, BaseId = Id, Instance = n };
 /// <summary>
 /// New lists are made, so editing a clone's aliases leaves the source unchanged. The raw `_baseId`
 /// is copied instead of `BaseId`, so a clone of a catalog entry still falls back to its own id.
 /// </summary>
 public SignalDefinition Clone()=>new SignalDefinition{Id=Id,Name=Name,Description=Description,Quantity=Quantity,Unit=Unit,Category=Category,Aliases=new System.Collections.Generic.List<string>(Aliases),LearnedAliases=new System.Collections.Generic.List<string>(LearnedAliases),TypicalMin=TypicalMin,TypicalMax=TypicalMax,BuiltIn=BuiltIn,Numbered=Numbered,BaseId=_baseId,Instance=Instance};
/// <summary>
/// Shows the name alone when the unit is empty, otherwise for example `"Boost (kPa)"`.
/// </summary>
public override string ToString()=>string.IsNullOrEmpty(Unit)?Name:Name+" ("+Unit+")";
 public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged; void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(name));
[System.Xml.Serialization.XmlArray] public System.Collections.Generic.List<string> LearnedAliases { get; set; } = new();
}}

namespace FuelMapTuner.Models.Workspace { public sealed class LogProfile { public string Name { get; set; } = ""; [XmlArray] public System.Collections.Generic.List<string> Columns { get; set; } = new(); public string FuelModel { get; set; } = ""; [XmlArray] public System.Collections.Generic.List<SignalMapping> Mappings { get; set; } = new();
        /// <summary>
        /// An empty version is left out of the XML because it matches the `DefaultValue`.
        /// </summary>
        [System.ComponentModel.DefaultValue("")] public string CatalogVersion { get; set; } = "";
        [XmlArray] public System.Collections.Generic.List<LogProfileConfig> Configs { get; set; } = new();
        [XmlArray] public System.Collections.Generic.List<string> NotInLog { get; set; } = new();
    }
    /// <summary>
    /// `LastUsed` is `DateTime.MinValue` until set.
    /// </summary>
    public sealed class LogProfileConfig { public string Path { get; set; } = ""; public System.DateTime LastUsed { get; set; } } }
