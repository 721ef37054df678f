/*
 * Shows a paged, searchable stock list of medicines beside a details panel for the selected row,
 * with stat cards, tabs, a filter popover and a pager. The query state (search text, tab, filter,
 * page and page size) lives in fields, and each change to it sets the page and calls LoadList.
 * LoadList fetches one page from /stock and rebuilds the rows, the footer and then the details.
 * LoadSummary separately fills the counts shown in the stat cards, the tabs and the footer total.
 * Details render in three stages: list data, then product and batch data, then the picture. The
 * later two stages are dropped if another row was picked meanwhile.
 */
using System.Windows;using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Documents;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;using ZenroZo.Application;using ZenroZo.Desktop.Ui;using ZenroZo.Desktop.Shell;using TextBlock=System.Windows.Controls.TextBlock;using System.Globalization;using System.Text.Json.Nodes;using ZenroZo.Infrastructure;namespace ZenroZo.Desktop.Items;public sealed class MedicinesView:UserControl{
/// <summary>
/// The shell supplies the API client and the permission checks. The timer drives the search
/// debounce, and its Tick handler stops it, so each burst of typing fires once.
/// </summary>
readonly ShellView _shell;readonly ShopServer _api;readonly DispatcherTimer _typing=new(){Interval=TimeSpan.FromMilliseconds(250)};
/// <summary>
/// The search box padding of 30 on each side leaves room for the search glyph on the left and the
/// scan button on the right, which are laid over it in SearchBox. The ContentControls are slots
/// whose Content is swapped wholesale by the Render methods.
/// </summary>
readonly TextBox _search=new(){Height=26,FontSize=12.5,Padding=new(30,0,30,0),VerticalContentAlignment=VerticalAlignment.Center};readonly ContentControl _stats=new(){Focusable=false},_tabs=new(){Focusable=false};readonly StackPanel _rows=new();readonly ContentControl _foot=new(){Focusable=false},_details=new(){Focusable=false};readonly ScrollViewer _listScroll;
/// <summary>The filter popover, once it has been opened.</summary>
public Popup FilterBox{get;private set;}=null!;
/// <summary>
/// These are the eleven list columns shared by the header and every row: checkbox, row number,
/// name, salt, company, batch, expiry, stock, MRP, sale price and the menu. The ends are fixed
/// pixel widths and the middle splits the remaining width by star weight.
/// </summary>
static readonly GridLength[]Columns={new(32),new(34),new(19,GridUnitType.Star),new(14,GridUnitType.Star),new(11,GridUnitType.Star),new(12,GridUnitType.Star),new(12,GridUnitType.Star),new(8,GridUnitType.Star),new(10,GridUnitType.Star),new(10,GridUnitType.Star),new(32)};
/// <summary>
/// _page is 1-based. _ask counts LoadList calls so that only the newest answer is kept. _more
/// records whether the last page came back with a next cursor. _loaded stays false until the first
/// list answer, and until then skeleton rows are shown. _picked is the variantId open in the
/// details panel.
/// </summary>
MedicineRules.Tab _tab;string _q="";string? _picked;int _page=1,_size=50,_ask;bool _tight,_more,_loaded;
/// <summary>
/// _summary is null until /stock/summary answers, and it stays null if the server could not be
/// reached. _lines holds only the items of the current page.
/// </summary>
JsonNode? _summary;List<JsonNode>_lines=[];
readonly ContentControl _filterChip=new(){Focusable=false,VerticalAlignment=VerticalAlignment.Center};public MedicineFilter Filter=>_filter;MedicineFilter _filter;
/// <summary>The Medicines page of the shell, optionally opened with a filter already set.</summary>
public MedicinesView(ShellView shell,MedicineFilter?filter=null){
	// A missing filter becomes an all-null one, so _filter is never null and _filter.Any can be
	// read directly.
	_shell=shell;_api=shell.Api;_filter=filter??new(null,null,null,null,null);
	// The scroller has to exist before Build runs, because ListCard adds it to the card and hooks
	// its ScrollChanged event.
	_listScroll=new(){VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Focusable=false,Content=_rows};
	Content=Build();
	// Search is debounced: keys typed within 250ms of each other make one request.
	_typing.Tick+=async(_,_)=>{_typing.Stop();var q=_search.Text.Trim();if(q==_q)return;_q=q;_page=1;await LoadList();};
	// Each keystroke restarts the timer, so the Tick handler runs only after 250ms without typing.
	_search.TextChanged+=(_,_)=>{_typing.Stop();_typing.Start();};
	// Summary and list load in parallel once the control is in the tree. WPF can raise Loaded
	// again if the view is re-added, and in that case both load again.
	Loaded+=async(_,_)=>await Task.WhenAll(LoadSummary(),LoadList());
	// Stopping the timer here keeps a pending debounce from firing a search after the view has
	// left the screen.
	Unloaded+=(_,_)=>_typing.Stop();
}
/// <summary>
/// Brushes come from application resources by key, and FindResource throws if the key is missing.
/// </summary>
static Brush B(string key)=>(Brush)System.Windows.Application.Current.FindResource(key);
/// <summary>
/// The brush is frozen so the same instance can be shared across elements without change tracking.
/// </summary>
static SolidColorBrush Hex(string hex){var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));b.Freeze();return b;}
/// <summary>
/// With no named values, null is passed instead of an empty dictionary.
/// </summary>
static string T(string key,params(string Key,object Value)[]values)=>Texts.T(key,values.Length==0?null:values.ToDictionary(v=>v.Key,v=>v.Value));

/// <summary>
/// Without shell info every permission reads as denied, so the manage and adjust buttons stay
/// hidden.
/// </summary>
bool Can(string permission)=>_shell.Info?.Can(permission)??false;

// A stock page is exported whole, filters and all.
Task Export()=>ItemActions.Export(_shell,"medicines",T("md.title"),async()=>(await ItemActions.AllPages(_api,"/stock",[("q",_q),..MedicineRules.TabQuery(_tab),.._filter.Query])).Select(ItemActions.StockRow).ToList());

/// <summary>
/// The chip shows only while a filter is set; with no filter the slot is emptied.
/// </summary>
void RenderFilterChip(){
	if(!_filter.Any){_filterChip.Content=null;return;}
	var sp=new StackPanel{Orientation=Orientation.Horizontal};
	sp.Children.Add(new Icon{Data=(Geometry)FindResource("Icon.Funnel"),Size=13,Foreground=B("OnMedFull"),Margin=new(0,0,5,0)});
	// The filter words are capped at 260px and trimmed with an ellipsis. The full text stays
	// available in the chip's tooltip.
	var words=Words(_filter.Words,12,B("OnMedFull"),FontWeights.Medium);words.MaxWidth=260;sp.Children.Add(words);
	// A chip, not a menu item: the word is where you came from, the X is what you do now.
	var x=Press(new Icon{Data=(Geometry)FindResource("Icon.X"),Size=13,Foreground=B("OnMedFull")},Brushes.Transparent,null,()=>SetFilter(new MedicineFilter(null,null,null,null,null)),20,new(3,0,3,0),T("mf.clear"));
	// The clear X sits 4px right of the words. It applies an all-null filter through SetFilter,
	// which also removes the chip.
	x.Margin=new(4,0,0,0);sp.Children.Add(x);
	// Clearing the filter returns the list to its first page.
	_filterChip.Content=new Border{Background=B("MedSoft"),CornerRadius=new(12),Padding=new(9,2,4,2),Child=sp,ToolTip=_filter.Words};
}

/// <summary>Sets the filter and reloads the list from its first page.</summary>
public async Task SetFilter(MedicineFilter filter){_filter=filter;_page=1;RenderFilterChip();await LoadList();}

/// <summary>A popover with the four filter fields; the page stays in sight while it is open.</summary>
async Task OpenFilter(FrameworkElement anchor){
	// The popover is built and opened at once with empty lookup lists. The lists are filled after
	// the four lookup requests return, so the user can start typing straight away.
	var body=new StackPanel{Margin=new(12,10,12,12)};
	var company=LookupBox(T("mf.company"),_filter.Company);var rack=LookupBox(T("mf.rack"),_filter.Rack);
	// Category is a plain, non-editable combo, because the stock query takes a category id rather
	// than free text.
	var category=new ComboBox{Height=26,FontSize=12.5,Width=240};AutomationProperties.SetName(category,T("mf.category"));
	// The leading "any" item has a null Tag, and choosing it means no category filter.
	category.Items.Add(new ComboBoxItem{Content=T("mf.any"),Tag=null});category.SelectedIndex=0;
	var salt=LookupBox(T("mf.salt"),_filter.Salt);
	// Each field is a label with the control under it, stacked in the order called below.
	void Field(string label,Control box){var l=Words(label,12,B("Ink2"),FontWeights.Medium);l.Margin=new(0,6,0,3);body.Children.Add(l);body.Children.Add(box);}
	Field(T("mf.company"),company);Field(T("mf.rack"),rack);Field(T("mf.category"),category);Field(T("mf.salt"),salt);
	// StaysOpen=false closes the popover on an outside click without applying it. The popover is
	// placed 230 to the left of the filter button and 4 below it.
	var popup=new Popup{PlacementTarget=anchor,Placement=PlacementMode.Bottom,HorizontalOffset=-230,VerticalOffset=4,StaysOpen=false,AllowsTransparency=true};
	// Settle reads the fields when Apply is pressed. Company, rack and salt go through Blank, so a
	// blank box clears that criterion. The category name is stored only when a category id was
	// chosen, and it is null for "any".
	void Settle(){popup.IsOpen=false;var tag=(category.SelectedItem as ComboBoxItem)?.Tag as string;SetFilter(new(Blank(company.Text),Blank(rack.Text),tag,tag==null?null:(category.SelectedItem as ComboBoxItem)?.Content as string,Blank(salt.Text)));}
	var apply=GridKit.Primary("Icon.Check",T("mf.apply"),Settle);
	// Clear closes the popover and applies an all-null filter, whatever the fields hold.
	var clear=GridKit.Outline("Icon.X",T("mf.clear"),()=>{popup.IsOpen=false;SetFilter(new(null,null,null,null,null));},28);
	apply.Margin=new(8,0,0,0);
	body.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new(0,12,0,0),Children={clear,apply}});
	popup.Child=new Border{Child=body,Background=B("Surface"),CornerRadius=new(8),BorderBrush=B("Line"),BorderThickness=new(1),Margin=new(4,0,10,10),Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=10,ShadowDepth=2,Direction=270,Opacity=.22}};
	TextElement.SetForeground(popup.Child,B("Ink"));
	// FilterBox is set only after the popover is open, which is why it stays null until the first
	// open.
	popup.IsOpen=true;FilterBox=popup;
	// `tag` is the id the stock query takes; the word goes in beside it, since one filter string
	// carries both and the bar has to hand either back out.
	var facts=await Task.WhenAll(Ask("/stock/companies",("limit","100")),Ask("/stock/racks",("limit","100")),Ask("/stock/categories",("limit","100")),Ask("/stock/salts",("limit","100")));
	// A lookup that failed comes back null and is read as an empty array, so that list simply
	// stays empty. Empty or missing names are skipped.
	foreach(var c in facts[0]?["items"]?.AsArray()??new JsonArray())if((string?)c?["company"] is{Length:>0}v)company.Items.Add(v);
	foreach(var r in facts[1]?["items"]?.AsArray()??new JsonArray())if((string?)r?["rack"] is{Length:>0}v)rack.Items.Add(v);
	// Categories carry an id and a name. The item that matches the current filter's CategoryId is
	// re-selected, so reopening the popover shows the active choice.
	foreach(var c in facts[2]?["items"]?.AsArray()??new JsonArray())if((string?)c?["id"] is{Length:>0}id){ComboBoxItem it=new(){Content=(string?)c["name"]??"",Tag=id};category.Items.Add(it);if(id==_filter.CategoryId)category.SelectedItem=it;}
	foreach(var s in facts[3]?["items"]?.AsArray()??new JsonArray())if((string?)s?["salt"] is{Length:>0}v)salt.Items.Add(v);
}
/// <summary>Blank means nothing to filter by, never an empty match.</summary>
internal static string? Blank(string t)=>t.Trim().Length>0?t.Trim():null;
/// <summary>An editable combo: a name typed in a box goes just as far as one picked from
/// the list, and the list is still there when it makes sense not to type.</summary>
internal static ComboBox LookupBox(string name,string? now){var cb=new ComboBox{IsEditable=true,Height=26,FontSize=12.5,Width=240};cb.Text=now??"";AutomationProperties.SetName(cb,name);return cb;}

/// The lakh + crore shape (1,23,456) of the Indian grouping.
static string Count(long n)=>n.ToString("#,##,##0",CultureInfo.GetCultureInfo("en-IN"));

/// <summary>
/// Cards come from the shared GridKit style, with an optional inner padding.
/// </summary>
static Border Card(UIElement child,Thickness?padding=null)=>GridKit.Card(child,padding);

/// <summary>
/// Pictures are square images of the given side, looked up by name.
/// </summary>
static Image Pic(string name,double size)=>new(){Source=Pictures.Get(name),Width=size,Height=size};

/// <summary>
/// Every label trims with an ellipsis instead of wrapping, so long names never change a row's
/// height.
/// </summary>
static TextBlock Words(string text,double size=13,Brush?brush=null,FontWeight?weight=null){
	var t=new TextBlock{Text=text,FontSize=size,Foreground=brush??B("Ink"),FontWeight=weight??FontWeights.Normal,TextTrimming=TextTrimming.CharacterEllipsis};
	t.VerticalAlignment=VerticalAlignment.Center;return t;}
/// <summary>
/// Sets the dock side and, only when one is given, the margin. It returns the element so it can be
/// added inline.
/// </summary>
static T Docked<T>(T e,Dock side,Thickness? margin=null)where T:FrameworkElement{DockPanel.SetDock(e,side);if(margin is{}m)e.Margin=m;return e;}
/// <summary>
/// Sets the grid column and returns the element, for use inline in Children.Add.
/// </summary>
static T At<T>(T e,int column)where T:UIElement{Grid.SetColumn(e,column);return e;}
/// <summary>
/// Passes straight through to GridKit.Press. A radius of -1 is forwarded as it is.
/// </summary>
static Button Press(UIElement content,Brush? back,Brush? border,Action go,double height=28,Thickness? padding=null,string? name=null,double radius=-1)
=>GridKit.Press(content,back,border,go,height,padding,name,radius);
/// Icon + label.
static StackPanel IconText(string icon,string text,Brush brush,double iconSize=15,FontWeight? weight=null){
	// The icon geometry is looked up from application resources rather than the control's own, so
	// this helper can be static.
	var p=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
	p.Children.Add(new Icon{Data=(Geometry)System.Windows.Application.Current.FindResource(icon),Size=iconSize,Foreground=brush,Margin=new(0,0,6,0)});
	p.Children.Add(Words(text,13,brush,weight??FontWeights.Medium));
	return p;}
/// An outlined button - the list card's Add/Export pair, said once.
Button Outline(string icon,string text,Action go)=>Press(IconText(icon,text,B("MedStrong")),Brushes.White,B("LineStrong"),go,name:text);

/// <summary>
/// The root grid has three rows: the title bar and buttons (auto height), the stat cards (auto
/// height) and the list-plus-details body (remaining height).
/// </summary>
UIElement Build(){
	var root=new Grid{Margin=new(12,10,12,12)};
	root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
	TextElementForeground(root);
	var head=new DockPanel();
	head.Children.Add(Docked(Words(T("md.title"),15,B("Ink"),FontWeights.Bold),Dock.Left,new(0,0,16,0)));
	var btns=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
	// Add and Import appear only with product.manage. Export is added below for everyone.
	if(Can("product.manage")){
		btns.Children.Add(Press(IconText("Icon.Plus",T("md.add"),Brushes.White,weight:FontWeights.Medium),B("MedStrong"),null,()=>_shell.Navigate("/medicines/new"),name:T("md.add")));
		btns.Children.Add(WithGap(Outline("Icon.Download",T("md.import"),()=>_shell.Navigate("/import"))));
	}
	// The export lambda discards the Task that Export returns, since the button's action is a
	// plain Action.
	btns.Children.Add(WithGap(Outline("Icon.Upload",T("md.export"),()=>Export())));
	head.Children.Add(Docked(btns,Dock.Right,new(12,0,0,0)));
	head.Children.Add(SearchBox());
	root.Children.Add(head);
	_stats.Margin=new(0,8,0,8);Grid.SetRow(_stats,1);root.Children.Add(_stats);
	// Stats render once with no summary, which shows placeholder bars, so the layout is in place
	// before data arrives.
	RenderStats();
	// The selected medicine's details sit beside the list.
	var detail=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Focusable=false,Content=_details};
	// The body has three columns: the list takes all the remaining width, then an 8px gap, then a
	// fixed 340px details column.
	var body=new Grid();body.ColumnDefinitions.Add(new());body.ColumnDefinitions.Add(new(){Width=new(8)});body.ColumnDefinitions.Add(new(){Width=new(340)});
	body.Children.Add(ListCard());detail.SetValue(Grid.ColumnProperty,2);body.Children.Add(detail);
	Grid.SetRow(body,2);root.Children.Add(body);
	// Until a row is picked, the details panel shows the "pick a medicine" prompt.
	RenderDetails(null);
	return root;
}

/// <summary>
/// Gives the 8px space before a button that follows another in a row.
/// </summary>
static Button WithGap(Button b){b.Margin=new(8,0,0,0);return b;}

// Plain TextBlocks inherit the root's TextElement.Foreground.
void TextElementForeground(UIElement e)=>TextElement.SetForeground(e,B("Ink"));

/// <summary>
/// The hint text is overlaid on the empty box rather than set as the box's text, so searching never
/// sees it. It is not hit-testable, so clicks pass through it to the TextBox.
/// </summary>
UIElement SearchBox(){
	_search.BorderBrush=B("LineStrong");_search.Background=Brushes.White;AutomationProperties.SetName(_search,T("md.search"));
	var hint=Words(T("md.search"),13,B("Ink2"));hint.Margin=new(31,0,30,0);hint.IsHitTestVisible=false;
	// The hint shows only while the box is empty, so the first typed character hides it.
	void Sync()=>hint.Visibility=_search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
	_search.TextChanged+=(_,_)=>Sync();
	var glyph=new Icon{Data=(Geometry?)FindResource("Icon.Search"),Size=15,Foreground=B("Ink2"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new(10,0,0,0),IsHitTestVisible=false};
	// The scan button hands the search box to ItemActions.ReadyForScan.
	var scan=Press(new Icon{Data=(Geometry?)FindResource("Icon.ScanBarcode"),Size=16,Foreground=B("Ink2")},Brushes.Transparent,null,()=>ItemActions.ReadyForScan(_shell,_search),28,new(6,0,6,0),T("md.scan"));
	scan.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;scan.Margin=new(0,0,3,0);scan.ToolTip=T("md.scan");
	return new Grid{VerticalAlignment=VerticalAlignment.Center,MinWidth=220,Children={_search,hint,glyph,scan}};
}

/// <summary>
/// Returns null while the summary is missing or lacks the key, which makes Stat draw a placeholder
/// bar instead of a number.
/// </summary>
string? Sum(string key)=>_summary?[key]is{}n?Count(Js.Whole(n)):null;
void RenderStats(){
	// Total, Low and Expiring are tied to tabs and act as buttons, while Units is not. Units is
	// parsed as an invariant decimal and rounded with decimal's default to-even rounding: 12.5
	// becomes 12 and 13.5 becomes 14.
	var cells=new List<UIElement>{Stat("Icon.Pill",T("md.total"),Sum("items"),MedicineRules.Tab.All),Stat("Icon.Boxes",T("md.units"),_summary==null?null:Count((long)Math.Round(decimal.Parse(_summary["units"]?.ToString()??"0",System.Globalization.CultureInfo.InvariantCulture))),null),Stat("Icon.TriangleAlert",T("md.low"),Sum("low"),MedicineRules.Tab.Low),Stat("Icon.CalendarDays",T("md.expiring"),Sum("expiring"),MedicineRules.Tab.Expiring)};
	// The stock value card is added only when the summary reports valuePaise.
	if(_summary?["valuePaise"]is{}vp)cells.Add(Stat("Icon.IndianRupee",T("md.value"),MedicineRules.Rupees(Js.Whole(vp)),null));
	// Before the summary arrives the grid keeps five columns. Only a loaded summary without
	// valuePaise shrinks it to four.
	var grid=new UniformGrid{Rows=1,Columns=_summary==null||_summary["valuePaise"]!=null?5:4};
	// The outer cells get no outside margin and the inner edges get 4px each, so neighbouring
	// cards sit 8px apart.
	for(int i=0;i<cells.Count;i++){((FrameworkElement)cells[i]).Margin=new(i==0?0:4,0,i==cells.Count-1?0:4,0);grid.Children.Add(cells[i]);}
	_stats.Content=grid;
}
/// <summary>
/// A null value draws a translucent bar in place of the number. A null tab gives a plain card,
/// while a tab gives a button that switches to that tab.
/// </summary>
UIElement Stat(string icon,string title,string? value,MedicineRules.Tab? tab){
	var content=new DockPanel();
	content.Children.Add(Docked(new Border{Width=24,Height=24,CornerRadius=new(12),Background=Hex("#26ffffff"),Child=new Icon{Data=Glyph(icon),Size=14,Foreground=Brushes.White,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}},Dock.Left,new(0,0,8,0)));
	content.Children.Add(Docked(value==null?new Border{Height=16,Width=30,CornerRadius=new(4),Background=Hex("#40ffffff")}:(FrameworkElement)Words(value,16,Brushes.White,FontWeights.Bold),Dock.Right,new(8,0,0,0)));
	content.Children.Add(Words(title,12.5,Hex("#e6ffffff"),FontWeights.Medium));
	if(tab is not{}t)return new Border{Child=content,Background=B("MedStrong"),CornerRadius=new(10),Padding=new(12,0,12,0),Height=32};
	// The card for the current tab is outlined in OnMed at 2px. The cast expects Press to wrap the
	// content in a Border.
	bool on=_tab==t;
	var button=Press(content,B("MedStrong"),on?B("OnMed"):null,async()=>await OpenTab(t),32,new(12,0,12,0),title,radius:10);
	if(on)((Border)button.Content!).BorderThickness=new(2);
	button.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;
	return button;
}
Geometry?Glyph(string icon)=>(Geometry?)FindResource(icon);
/// <summary>
/// Picking the tab that is already open does nothing. Otherwise the list goes back to page 1, and
/// tabs and stats re-render so both highlights move before the list reloads.
/// </summary>
async Task OpenTab(MedicineRules.Tab t){if(_tab==t)return;_tab=t;_page=1;RenderTabs();RenderStats();await LoadList();}

/// <summary>
/// The card docks the tab bar at the top, the footer at the bottom and the column header under the
/// tab bar. The scrolling rows fill the rest.
/// </summary>
UIElement ListCard(){
	var card=new DockPanel();
	var top=new DockPanel{Margin=new(6,4,6,4)};
	var toggles=new StackPanel{Orientation=Orientation.Horizontal};
	// The two toggles share one outline: the first rounds its left corners and the second its
	// right ones, so together they read as one segmented control.
	toggles.Children.Add(Toggle("Icon.List",T("md.viewRoomy"),()=>!_tight,()=>{_tight=false;},new(6,0,0,6)));
	toggles.Children.Add(Toggle("Icon.Rows3",T("md.viewTight"),()=>_tight,()=>{_tight=true;},new(0,6,6,0)));
	// The click opens the popover under the button itself, so the button is declared first.
	Button filter=null!;
	// The lambda reads filter at click time, by which point the assignment has completed.
	filter=Press(new Icon{Data=(Geometry?)FindResource("Icon.Funnel"),Size=15,Foreground=B("Ink")},Brushes.White,B("Line"),()=>OpenFilter(filter),28,new(7,0,7,0),T("md.filters"));
	filter.ToolTip=T("md.filters");filter.Margin=new(6,0,0,0);
	toggles.Children.Add(filter);
	top.Children.Add(Docked(toggles,Dock.Right));
	// The chip is docked right before the tabs are added, so the tabs take whatever width is left.
	top.Children.Add(Docked(_filterChip,Dock.Right,new(0,0,8,0)));RenderFilterChip();
	top.Children.Add(_tabs);RenderTabs();
	card.Children.Add(Docked(new Border{BorderBrush=B("Line"),BorderThickness=new(0,0,0,1),Child=top},Dock.Top));
	card.Children.Add(Docked(new Border{BorderBrush=B("Line"),BorderThickness=new(0,1,0,0),Padding=new(12,4,10,4),Child=_foot},Dock.Bottom));
	var header=RowGrid();
	string[] head={"","#","md.colName","md.colSalt","md.colCompany","md.colBatch","md.colExpiry","md.colStock","md.colMrp","md.colSale",""};
	// Column 1 is a literal "#", empty keys stay blank, and the rest are translated and
	// upper-cased. The stock, MRP and sale columns (7–9) are right-aligned to sit over the numbers
	// in the rows.
	for(int i=0;i<head.Length;i++){var t=Words(i==1?"#":head[i].Length==0?"":T(head[i]).ToUpper(CultureInfo.InvariantCulture),11,B("Ink2"),FontWeights.Medium);if(i is>=7 and<=9)t.TextAlignment=TextAlignment.Right;if(i==1)t.TextAlignment=TextAlignment.Center;header.Children.Add(GridCell(t,i,28,Columns.Length));}
	var band=new Border{Background=Hex("#e4ebea"),BorderBrush=B("Line"),BorderThickness=new(0,0,0,1),Child=header};
	card.Children.Add(Docked(band,Dock.Top));
	// The header is padded by the scroll bar's width, so its columns stay level with the rows.
	_listScroll.ScrollChanged+=(_,_)=>band.Padding=new(0,0,_listScroll.ComputedVerticalScrollBarVisibility==Visibility.Visible?SystemParameters.VerticalScrollBarWidth:0,0);
	card.Children.Add(_listScroll);
	return Card(card);
}
/// <summary>One grid cell: fixed-height child, hairline right divider, 6px horizontal padding.</summary>
static Border GridCell(FrameworkElement child,int column,double height,int columns){child.VerticalAlignment=VerticalAlignment.Center;var b=new Border{Child=child,Height=height,Padding=new(6,0,6,0),BorderBrush=GridKit.GridLine,BorderThickness=new(0,0,column==columns-1?0:1,0)};Grid.SetColumn(b,column);return b;}
/// One half of the two-way view toggle at the top of the list.
Button Toggle(string icon,string name,Func<bool>on,Action set,CornerRadius corners){
	// Each toggle keeps its own Paint action in Tag, so a click on one can repaint both.
	var glyph=new Icon{Data=(Geometry?)FindResource(icon),Size=15};
	var face=new Border{Width=28,Height=28,CornerRadius=corners,BorderBrush=B("Line"),BorderThickness=new(1),Child=glyph};
	void Paint(){(face.Background,glyph.Foreground)=on()?(B("MedStrong"),(Brush)Brushes.White):((Brush)Brushes.White,B("Ink2"));}
	var b=new Button{Content=face,Cursor=Cursors.Hand,ToolTip=name};
	b.SetResourceReference(StyleProperty,"BareButton");AutomationProperties.SetName(b,name);
	// After the mode changes, every sibling Button whose Tag is an Action repaints. The filter
	// button's Tag is not read this way. The rows are then rebuilt at the new height without a
	// reload.
	b.Click+=(_,_)=>{set();foreach(var sibling in ((Panel)b.Parent!).Children.OfType<Button>())(sibling.Tag as Action)?.Invoke();RenderRows();};b.Tag=(Action)Paint;Paint();
	return b;
}
/// <summary>
/// A fresh grid holds the eleven shared columns, used for the header and for each row.
/// </summary>
static Grid RowGrid(){var g=new Grid();foreach(var c in Columns)g.ColumnDefinitions.Add(new(){Width=c});return g;}

void RenderTabs(){
	var wrap=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};
	// Each tab is paired with the summary field whose count it shows.
	foreach(var (t,key,field)in new[]{(MedicineRules.Tab.All,"md.tabAll","items"),(MedicineRules.Tab.Low,"md.tabLow","low"),(MedicineRules.Tab.Expiring,"md.tabExpiring","expiring"),(MedicineRules.Tab.Out,"md.tabOut","out")}){
		// null while the summary has not landed: a tab carries its count or nothing, never
		// a "(0)" that would read as an empty shelf for one frame and then not be true.
		string? n=_summary?[field]is{}nd?$" ({Count(Js.Whole(nd))})":null;
		bool on=_tab==t;var face=GridKit.TabFace(T(key)+n,on,30);
		var b=new Button{Content=face,Cursor=Cursors.Hand,Tag=t};b.SetResourceReference(StyleProperty,"BareButton");
		// Only the active tab reports "selected" to assistive tech; the rest report an empty
		// status.
		AutomationProperties.SetName(b,T(key));AutomationProperties.SetItemStatus(b,on?"selected":"");
		// The copy taken before the handler is bound is what the tab click opens.
		var pick=t;b.Click+=async(_,_)=>await OpenTab(pick);wrap.Children.Add(b);
	}
	_tabs.Content=wrap;
}

/// <summary>null means the server was unreachable - nothing to say, and the callers that
/// would have made decisions off a made-up empty answer check for that.</summary>
async Task<JsonNode?>Ask(string rest,params (string,string)[]query){try{return await _api.Get(rest,query);}catch(Exception e)when(e is ServerError or HttpRequestException or TaskCanceledException){return null;}}

/// <summary>
/// Stats, tabs and footer all show summary counts, so they re-render together when it arrives. If
/// the server was unreachable they keep their placeholders.
/// </summary>
async Task LoadSummary(){_summary=await Ask("/stock/summary");RenderStats();RenderTabs();RenderFoot();}

/// <summary>
/// The known total applies only to an unfiltered, unsearched tab, because the summary counts whole
/// tabs. With any search text or filter it is null. Tab.All reads "items".
/// </summary>
int? Total=>_q.Length>0||_filter.Any?null:_summary?[_tab switch{MedicineRules.Tab.Low=>"low",MedicineRules.Tab.Expiring=>"expiring",MedicineRules.Tab.Out=>"out",_=>"items"}]is{}n?(int)Js.Whole(n):null;
/// <summary>
/// With a total of 120 and a page size of 50, there are ceil(2.4) = 3 pages. A total of 0 still
/// gives 1 page. Without a total, the count is the current page plus one more when the server
/// returned a next cursor, so page 3 with a cursor shows 4.
/// </summary>
int Pages=>Total is{}total?Math.Max(1,(int)Math.Ceiling(total/(double)_size)):_page+(_more?1:0);

// The list is rebuilt rather than diffed - it is one page of rows and every load replaces them.
void RenderRows(){
	// Clearing first means every path below starts from an empty list.
	_rows.Children.Clear();
	// Before the first answer there are eight grey bars in place of rows, so there is no flash of
	// "no medicines".
	if(!_loaded){for(int i=0;i<8;i++)_rows.Children.Add(new Border{Padding=new(10,9,10,9),BorderBrush=GridKit.GridLine,BorderThickness=new(0,0,0,1),Child=new Border{Height=13,CornerRadius=new(4),Background=B("Sunken")}});return;}
	// An empty page reads differently when a search is active, quoting the search text.
	if(_lines.Count==0){var none=Words(_q.Length>0?T("md.noneSearch",("q",_q)):T("md.none"),13,B("Ink2"));none.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;none.Margin=new(0,24,0,24);_rows.Children.Add(none);return;}
	// Today is worked out once per render and passed to each row for its expiry colour.
	var today=India.Today(DateTimeOffset.UtcNow);
	// Row numbers continue across pages: on page 3 at 25 per page, the first row is number 51.
	for(int i=0;i<_lines.Count;i++)_rows.Children.Add(Row(_lines[i],(_page-1)*_size+i+1,today));
}
UIElement Row(JsonNode line,int n,string today){
	// variantId is required on every line and identifies the row for picking. Custom keeps only
	// the line's scalar custom fields.
	var id=(string)line["variantId"]!;var custom=Custom(line["custom"]);
	// Compact mode shrinks rows from 32px to 26px; the column layout stays the same.
	double height=_tight?26:32;int columns=Columns.Length;
	var g=RowGrid();
	var pick=new CheckBox{HorizontalAlignment=System.Windows.HorizontalAlignment.Center};AutomationProperties.SetName(pick,T("md.select",("name",(string?)line["label"]??"")));
	var pickBorder=GridCell(pick,0,height,columns);pickBorder.Padding=new(0);g.Children.Add(pickBorder);
	var num=Words(n.ToString(CultureInfo.InvariantCulture),12.5,B("Ink2"));num.TextAlignment=TextAlignment.Center;
	g.Children.Add(GridCell(num,1,height,columns));
	// The tooltip adds the dosage form and unit to the name, since the name cell truncates.
	var name=Text((string?)line["label"]??"");name.ToolTip=(string?)line["label"]+" · "+MedicineRules.Form(custom,(string?)line["unit"]??"");
	g.Children.Add(GridCell(name,2,height,columns));
	var salt=Text(MedicineRules.Salt(custom)??"—",B("Ink2"));g.Children.Add(GridCell(salt,3,height,columns));
	g.Children.Add(GridCell(Text((string?)line["brand"]??"—"),4,height,columns));
	var batch=Text((string?)line["firstBatch"]?["batchNo"]??"—");g.Children.Add(GridCell(batch,5,height,columns));
	// Expiry and batch number come from the line's firstBatch, and a dash stands in when it is
	// missing.
	var expiry=(string?)line["firstBatch"]?["expiry"];
	g.Children.Add(GridCell(expiry==null?Text("—"):ExpiryText(expiry,today,13),6,height,columns));
	// Out or low goes red and bold: the two ways a medicine can stall a counter.
	bool lowOrOut=(string?)line["status"]!="ok";var qty=Text(MedicineRules.Qty((string?)line["qty"]),lowOrOut?B("Danger"):B("Ink"));qty.TextAlignment=TextAlignment.Right;
	if(lowOrOut)qty.FontWeight=FontWeights.SemiBold;
	g.Children.Add(GridCell(qty,7,height,columns));
	g.Children.Add(GridCell(Money(line["mrpPaise"]),8,height,columns));g.Children.Add(GridCell(Money(line["salePricePaise"]),9,height,columns));
	// The row menu is built from the line's product, variant, label and unit. The button is passed
	// in so the menu can attach to it.
	var more=IconButton("Icon.EllipsisVertical",B("Ink2"),T("md.more")+": "+(string?)line["label"],b=>ItemActions.Menu(b,ItemActions.MedicineMenu(_shell,(string?)line["productId"]??"",(string?)line["variantId"]??"",(string?)line["label"]??"",(string?)line["unit"]??"")));
	more.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;var moreBorder=GridCell(more,10,height,columns);moreBorder.Padding=new(0);g.Children.Add(moreBorder);
	// The open row is tinted MedSoft. Hover tinting is skipped for it, so the tint survives the
	// mouse leaving.
	bool open=id==_picked;
	var face=new Border{Child=g,BorderBrush=GridKit.GridLine,BorderThickness=new(0,0,0,1),Background=open?B("MedSoft"):Brushes.Transparent,Cursor=Cursors.Hand,Tag=id};
	face.MouseEnter+=(_,_)=>{if(id!=_picked)face.Background=Hex("#f4fbfa");};face.MouseLeave+=(_,_)=>{if(id!=_picked)face.Background=Brushes.Transparent;};
	// Clicks that land inside the checkbox or a button are left to those controls. Clicking the
	// row that is already open does nothing. Otherwise the pick moves, rows re-render to move the
	// tint, and the details load.
	face.MouseLeftButtonUp+=async(_,e)=>{if(e.OriginalSource is DependencyObject d&&IsIn<CheckBox>(d)||e.OriginalSource is DependencyObject d2&&IsIn<Button>(d2))return;if(_picked==id)return;_picked=id;RenderRows();await LoadDetails();};
	AutomationProperties.SetName(face,(string?)line["label"]??"");// what the column names spell out: the screen reader shouldn't read nine cells per row
	return face;
}
/// <summary>
/// Walks the visual parents up from the clicked element and reports whether any of them is a
/// TControl.
/// </summary>
static bool IsIn<TControl>(DependencyObject d)where TControl:DependencyObject{for(DependencyObject?n=d;n!=null;n=VisualTreeHelper.GetParent(n))if(n is TControl)return true;return false;}
/// An icon-only button. The click needs the button itself, which only exists after the click
/// was typed, so the delegate takes the button.
Button IconButton(string icon,Brush brush,string name,Action<Button> go){Button self=null!;var b=Press(new Icon{Data=(Geometry?)FindResource(icon),Size=15,Foreground=brush},Brushes.Transparent,null,()=>go(self),24,new(4,0,4,0),name);self=b;b.ToolTip=name;return b;}
/// <summary>
/// The default text style for table cells: 13px, in Ink unless a brush is given.
/// </summary>
static TextBlock Text(string text,Brush? brush=null)=>Words(text,13,brush??B("Ink"));

/// <summary>Rupees from a paise figure, or a dash where the figure is absent.</summary>
static TextBlock Money(JsonNode?paise){var t=Text(paise==null?"—":MedicineRules.Rupees(Js.Whole(paise)));t.TextAlignment=TextAlignment.Right;return t;}
/// <summary>
/// The expiry month is coloured by tone: red when expired, amber when near, and plain otherwise.
/// </summary>
static TextBlock ExpiryText(string day,string today,double size=13){var tone=MedicineRules.ExpiryTone(day,today);return tone switch{MedicineRules.Tone.Expired=>Words(MedicineRules.ExpiryMonth(day),size,Hex("#ba1a1a"),FontWeights.Medium),MedicineRules.Tone.Near=>Words(MedicineRules.ExpiryMonth(day),size,GridKit.Amber,FontWeights.Medium),_=>Words(MedicineRules.ExpiryMonth(day),size)};}
/// <summary>
/// Flattens only the scalar members of a JSON object into strings. From {"rx":"yes","tags":["a"]},
/// only "rx" is kept, because an array is not a JsonValue. Anything that is not an object gives
/// null.
/// </summary>
static Dictionary<string,string>?Custom(JsonNode?n)=>n is JsonObject o?o.Where(p=>p.Value is JsonValue).ToDictionary(p=>p.Key,p=>p.Value!.ToString()):null;
/// <summary>
/// LoadList sends the page size, search text, cursor for the current page, tab query and filter
/// query. If another load started meanwhile, this answer is dropped. A failed call gives an empty
/// page. The pick is kept while its row is still on the page; otherwise it moves to the first row,
/// or to null when the page is empty.
/// </summary>
async Task LoadList(){var ask=++_ask;var q=new List<(string,string)>{("limit",_size.ToString(CultureInfo.InvariantCulture)),("q",_q),("cursor",MedicineRules.PageCursor(_page,_size))};q.AddRange(MedicineRules.TabQuery(_tab));q.AddRange(_filter.Query);var page=await Ask("/stock",[.. q]);if(ask!=_ask)return;_lines=page?["items"]?.AsArray().Select(n=>n!).ToList()??[];_more=page?["nextCursor"]is JsonValue;_loaded=true;if(_picked==null||_lines.All(l=>(string?)l["variantId"]!=_picked))_picked=(string?)_lines.FirstOrDefault()?["variantId"];RenderRows();RenderFoot();await LoadDetails();}

// The foot is rebuilt with the list: "Showing 1-50 of 1,23,456" has to be the count the rows
// beneath it are the answer to; where no total is known the count reads "…".
void RenderFoot(){
	var foot=new DockPanel();
	// On page 2 at 50 per page with 50 lines, this gives 51–100. An empty page gives 0–0.
	int from=_lines.Count==0?0:(_page-1)*_size+1;int to=from==0?0:from+_lines.Count-1;
	foot.Children.Add(Docked(Words(T("md.showing",("from",Count(from)),("to",Count(to)),("n",Total is{}total?Count(total):"…")),12.5,B("Ink2")),Dock.Left));
	var pager=new StackPanel{Orientation=Orientation.Horizontal};
	var size=new ComboBox{Height=28,MinWidth=104,FontSize=12.5,VerticalContentAlignment=VerticalAlignment.Center,Margin=new(0,0,8,0)};
	// Only 25, 50 and 100 are offered, and the current size starts selected.
	foreach(int n in new[]{25,50,100}){var item=new ComboBoxItem{Content=T("md.perPage",("n",n)),Tag=n,IsSelected=n==_size};size.Items.Add(item);}
	AutomationProperties.SetName(size,T("md.perPage",("n",_size)));
	// The check against _size ignores the selection set while the combo is being built. A new size
	// restarts from page 1, because the old page number would point elsewhere.
	size.SelectionChanged+=async(_,_)=>{if(size.SelectedItem is ComboBoxItem{Tag:int n}&&n!=_size){_size=n;_page=1;await LoadList();}};
	pager.Children.Add(size);
	// Previous is disabled on page 1; Next is disabled once the current page reaches Pages.
	pager.Children.Add(PageButton(new Icon{Data=(Geometry?)FindResource("Icon.ChevronLeft"),Size=14,Foreground=B("Ink")},T("md.prev"),_page>1,false,()=>_page-1));
	// PageNumbers yields 0 where a gap is, and that is drawn as a plain "…" rather than a button.
	foreach(int n in MedicineRules.PageNumbers(_page,Pages))
		pager.Children.Add(n==0?Words("…",13,B("Ink2")):(UIElement)PageButton(Words(n.ToString(CultureInfo.InvariantCulture),12.5,n==_page?Brushes.White:B("Ink"),FontWeights.Medium),n.ToString(CultureInfo.InvariantCulture),true,n==_page,()=>n));
	pager.Children.Add(PageButton(new Icon{Data=(Geometry?)FindResource("Icon.ChevronRight"),Size=14,Foreground=B("Ink")},T("md.next"),_page<Pages,false,()=>_page+1));
	foot.Children.Add(Docked(pager,Dock.Right));
	// An empty filler is added last, so the DockPanel gives it the leftover middle and the pager
	// stays right.
	foot.Children.Add(new Border());
	_foot.Content=foot;
}
/// <summary>
/// The target page is worked out at click time. Clicking the current page, or a target below 1,
/// does nothing.
/// </summary>
Button PageButton(UIElement content,string name,bool enabled,bool current,Func<int>to){
	// A disabled button is drawn at 40% opacity, and the current page is filled in MedStrong.
	var face=new Border{Child=content,MinWidth=28,Height=28,CornerRadius=new(14),Margin=new(2,0,2,0),Padding=new(6,0,6,0),Background=current?B("MedStrong"):Brushes.Transparent,Opacity=enabled?1:.4};
	if(content is FrameworkElement fe)fe.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;// Icon sizes itself to the glyph
	var b=new Button{Content=face,Cursor=enabled?Cursors.Hand:Cursors.Arrow,IsEnabled=enabled};
	b.SetResourceReference(StyleProperty,"BareButton");
	AutomationProperties.SetName(b,name);
	// The page is set before LoadList, since LoadList reads _page to build the cursor.
	b.Click+=async(_,_)=>{int pick=to();if(pick==_page||pick<1)return;_page=pick;await LoadList();};
	return b;
}

/// The list entry that is open in the side panel.
JsonNode? Picked=>_lines.FirstOrDefault(l=>(string?)l["variantId"]==_picked);
/// <summary>
/// The panel is drawn at once from the list line alone, with a placeholder bar for the batches, and
/// then it is refined.
/// </summary>
async Task LoadDetails(){
	var line=Picked;RenderDetails(line);if(line==null)return;
	var id=_picked;// sent regardless, and a late answer for a row already left behind is dropped on arrival
	// Product and variant stock are requested together, and neither waits on the other.
	var productAsk=Ask("/products/"+(string?)line["productId"]);var stock=Ask("/stock/variants/"+id);
	await Task.WhenAll(productAsk,stock);
	if(id!=_picked)return;// left while the answers were in flight - this row isn't open any more
	// Both tasks have finished at this point, so reading Result does not block. A failed call is a
	// null answer, and that section then renders from the list line or with a placeholder.
	var product=productAsk.Result?["product"];var batches=stock.Result?["batches"]?.AsArray();
	RenderDetails(line,product,batches);
	// The picture is fetched apart and drops in when - and only when - it lands.
	var image=(string?)product?["imageUrl"];if(image is not{Length:>0})return;
	// Picture failures of the listed kinds are swallowed, and the panel keeps the stock picture.
	// Bytes that arrive after the pick has moved are ignored.
	try{var bytes=await _api.Image(image);if(id==_picked)RenderDetails(line,product,batches,bytes);}
	catch(Exception e)when(e is ServerError or HttpRequestException or TaskCanceledException or NotSupportedException){}
}
/// <summary>
/// Each call builds the whole panel from whatever has arrived so far: the line, then the product
/// and batches, then the photo.
/// </summary>
void RenderDetails(JsonNode? line,JsonNode? product=null,JsonArray? batches=null,byte[]? photo=null){
	var panel=new StackPanel();
	// With no line there is only the prompt card, and nothing else is built.
	if(line==null){panel.Children.Add(Card(Words(T("md.pick"),13,B("Ink2")),new(14)));_details.Content=panel;return;}
	// Custom fields come from the product when it has loaded. Otherwise they come from the list
	// line.
	var custom=Custom(product?["details"]?["custom"])??Custom(line["custom"]);var unit=(string?)line["unit"]??"";
	var box=new StackPanel();
	string productId=(string?)line["productId"]??"",variantId=(string?)line["variantId"]??"",label=(string?)line["label"]??"";
	// The edit button is created either way and only collapsed without product.manage, so BoxHead
	// always gets an element.
	var edit=Outline("Icon.Pencil",T("md.edit"),()=>ItemActions.Edit(_shell,productId));edit.Visibility=Can("product.manage")?Visibility.Visible:Visibility.Collapsed;
	// The card head carries the section title and the edit button: one row, not
	// a loose heading over a bordered box, which read as a seam down the column.
	((Border)edit.Content!).Height=28;((Border)edit.Content!).Padding=new(8,0,8,0);
	box.Children.Add(BoxHead("items",T("md.details"),edit));
	var head=new DockPanel{Margin=new(0,2,0,0)};
	// The photo replaces the stock picture only when its bytes are present.
	var art=new Border{Width=48,Height=48,CornerRadius=new(8),BorderBrush=B("Line"),BorderThickness=new(1),Background=Hex("#f4fbfa"),ClipToBounds=true,Child=photo==null?Pic("salt",28):Photo(photo)};
	head.Children.Add(Docked(art,Dock.Left,new(0,0,10,0)));
	var big=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
	var name=new DockPanel();
	// The Rx badge is docked right before the name is added, so the name gets the width that is
	// left.
	if(MedicineRules.NeedsRx(custom))name.Children.Add(Docked(new Border{Background=Hex("#ffdad6"),CornerRadius=new(4),Padding=new(6,0,6,1),VerticalAlignment=VerticalAlignment.Center,ToolTip=T("md.rx"),Child=Words("Rx",12,B("Danger"),FontWeights.Bold)},Dock.Right));
	var med=Words((string?)line["label"]??"",14,B("Ink"),FontWeights.SemiBold);med.ToolTip=(string?)line["label"];name.Children.Add(med);// full name on hover - the table truncates it
	big.Children.Add(name);
	var sub=new StackPanel{Orientation=Orientation.Horizontal};sub.Children.Add(Words(MedicineRules.Form(custom,unit),12,B("Ink2")));
	// Only an explicit active=false marks the product inactive. A missing flag reads as active.
	if(product!=null){var on=(bool?)product["active"]!=false;sub.Children.Add(Words(" · ",12,B("Ink2")));sub.Children.Add(Words(T(on?"md.active":"md.inactive"),12,on?B("Sales"):B("Ink2"),FontWeights.Medium));}
	big.Children.Add(sub);head.Children.Add(big);box.Children.Add(head);
	// Salt · company · rack is a definition list - concept left, value right.
	var defs=new Grid{Margin=new(0,8,0,0)};defs.ColumnDefinitions.Add(new(){Width=new(124)});defs.ColumnDefinitions.Add(new());
	(string,string?)[]rows={(T("md.salt"),MedicineRules.Salt(custom)),(T("md.company"),product==null?(string?)line["brand"]:(string?)product["brand"]),(T("md.category"),(string?)product?["category"]?["name"]),(T("md.hsn"),(string?)product?["hsnCode"]),(T("md.barcode"),(string?)line["barcode"]),(T("md.rack"),product==null?(string?)line["rack"]:(string?)product["rack"])};
	// A null or empty value shows a dash. Each row gets a fine bottom rule on both the label and
	// the value cells.
	for(int i=0;i<rows.Length;i++){defs.RowDefinitions.Add(new(){Height=GridLength.Auto});var k=new Border{Child=Words(rows[i].Item1,12.5,B("Ink2")),BorderBrush=Hex("#b3d5dfdd"),BorderThickness=new(0,0,0,1),Padding=new(0,3,0,3)};var v=new Border{Child=Words(string.IsNullOrEmpty(rows[i].Item2)?"—":rows[i].Item2!,12.5),BorderBrush=Hex("#b3d5dfdd"),BorderThickness=new(0,0,0,1),Padding=new(0,3,0,3)};Grid.SetRow(k,i);Grid.SetRow(v,i);defs.Children.Add(k);defs.Children.Add(At(v,1));}
	box.Children.Add(defs);panel.Children.Add(Card(box,new(10,8,10,8)));
	var stock=new StackPanel();
	// Add batch is hidden without stock.adjust. It opens the adjustment as a "received" entry.
	var add=Press(IconText("Icon.Plus",T("md.addBatch"),Brushes.White,13,FontWeights.Medium),B("MedStrong"),null,()=>ItemActions.Adjust(_shell,variantId,label,"received"),28,new(8,0,8,0),T("md.addBatch"));add.Visibility=Can("stock.adjust")?Visibility.Visible:Visibility.Collapsed;
	// The batch count is appended only once batches have loaded.
	stock.Children.Add(BoxHead("expiry",T("md.batches")+(batches==null?"":" "+T("md.batchesN",("n",batches.Count))),add));
	// A purchase column only where the line carries a purchase price.
	bool cost=line["purchasePricePaise"]!=null||((JsonObject)line).ContainsKey("purchasePricePaise");
	// These are star weights. The purchase column takes weight 1, and without it the stock column
	// widens from .7 to .8.
	var cols=cost?new double[]{1.2,1.1,.7,1,1}:new double[]{1.2,1.1,.8,1};
	Grid NewRow()=>RowOf(cols);
	Border Cell(FrameworkElement child,int i,double height){var c=GridCell(child,i,height,cols.Length);c.Padding=new(6,0,6,0);return c;}
	var table=new StackPanel();
	var headRow=NewRow();var heads=cost?new[]{"md.bNo","md.bExpiry","md.bStock","md.bPurchase","md.bMrp"}:new[]{"md.bNo","md.bExpiry","md.bStock","md.bMrp"};
	for(int i=0;i<heads.Length;i++){var t=Words(T(heads[i]).ToUpper(CultureInfo.InvariantCulture),10.5,B("Ink2"),FontWeights.Medium);if(i>=2)t.TextAlignment=TextAlignment.Right;headRow.Children.Add(Cell(t,i,24));}
	table.Children.Add(new Border{Child=headRow,Background=Hex("#e4ebea"),BorderBrush=B("Line"),BorderThickness=new(0,0,0,1)});
	string today=India.Today(DateTimeOffset.UtcNow);
	// A null list means the batches are still loading or the call failed, and a placeholder bar is
	// shown. An empty list means the variant has no batches.
	if(batches==null)table.Children.Add(new Border{Height=13,CornerRadius=new(4),Background=B("Sunken"),Margin=new(6,7,6,7)});
	else if(batches.Count==0)table.Children.Add(new Border{Padding=new(6,5,6,5),Child=Words(T("md.noBatches"),12.5,B("Ink2"))});
	foreach(var b in batches??new JsonArray()){
		var row=NewRow();var day=(string?)b!["expiry"];var vals=new List<FrameworkElement>{Words((string?)b["batchNo"]??"—",12.5),day!=null?ExpiryText(day,today,12.5):Words("—",12.5),RightWords(MedicineRules.Qty((string?)b["qty"]))};
		// Purchase price and MRP are read from the list line, so every batch row shows the same
		// figures.
		if(cost)vals.Add(RightWords(line["purchasePricePaise"]is{}u?MedicineRules.Rupees(Js.Whole(u)):"—"));
		vals.Add(RightWords(line["mrpPaise"]is{}m?MedicineRules.Rupees(Js.Whole(m)):"—"));
		for(int i=0;i<vals.Count;i++)row.Children.Add(Cell(vals[i],i,26));
		table.Children.Add(new Border{Child=row,BorderBrush=GridKit.GridLine,BorderThickness=new(0,1,0,0)});
	}
	stock.Children.Add(new Border{Child=table,BorderBrush=B("Line"),BorderThickness=new(1),CornerRadius=new(8),ClipToBounds=true});
	var batchesCard=Card(stock,new(10,8,10,10));batchesCard.Margin=new(0,8,0,0);panel.Children.Add(batchesCard);
	var quick=new StackPanel();quick.Children.Add(BoxHead("sync",T("md.quick"),null));
	var grid=new UniformGrid{Columns=2};
	var actions=new Dictionary<string,Action>{["md.addStock"]=()=>ItemActions.Adjust(_shell,variantId,label,"received"),["md.adjustStock"]=()=>ItemActions.Adjust(_shell,variantId,label),["md.printBarcode"]=()=>ItemActions.Label(_shell,productId,variantId),["md.history"]=()=>ItemActions.History(_shell,variantId,label)};
	// Add and adjust stock need stock.adjust, and barcode printing needs product.view. History is
	// always shown.
	foreach(var (icon,key)in new[]{("additem","md.addStock"),("stockadjust","md.adjustStock"),("barcode","md.printBarcode"),("history","md.history")}){if((key is"md.addStock"or"md.adjustStock"&&!Can("stock.adjust"))||(key=="md.printBarcode"&&!Can("product.view")))continue;
	var face=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};face.Children.Add(Pic(icon,16));var t=Words(T(key),12.5,B("Ink"),FontWeights.Medium);t.Margin=new(6,0,0,0);face.Children.Add(t);
	// Each action goes into a two-column grid, so four actions make two rows.
	var press=Press(face,Brushes.White,B("Line"),actions[key],30,new(8,0,8,0),T(key));press.Margin=new(2);press.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;grid.Children.Add(press);
	}
	quick.Children.Add(grid);var quickCard=Card(quick,new(10,8,10,8));quickCard.Margin=new(0,8,0,0);panel.Children.Add(quickCard);
	_details.Content=panel;
}
/// <summary>
/// OnLoad caching reads the whole stream at EndInit, so the stream is not needed afterwards.
/// Freezing lets the image be shared. Bytes that fail to decode fall back to the stock picture at
/// 34px.
/// </summary>
static Image Photo(byte[]bytes){try{var src=new BitmapImage();src.BeginInit();src.CacheOption=BitmapCacheOption.OnLoad;src.StreamSource=new MemoryStream(bytes);src.EndInit();src.Freeze();return new Image{Source=src,Stretch=Stretch.UniformToFill};}catch(Exception e)when(e is NotSupportedException or System.IO.FileFormatException){return Pic("salt",34);}}
static TextBlock RightWords(string text){var t=Words(text,12.5);t.TextAlignment=TextAlignment.Right;return t;}
/// <summary>
/// The right-hand element is docked before the title, so the title fills the middle and trims
/// first.
/// </summary>
static DockPanel BoxHead(string icon,string title,FrameworkElement? right){var head=new DockPanel{Margin=new(0,0,0,6),LastChildFill=true};head.Children.Add(Docked(Pic(icon,16),Dock.Left,new(0,0,7,0)));if(right!=null)head.Children.Add(Docked(right,Dock.Right));head.Children.Add(Words(title,14,B("Ink"),FontWeights.SemiBold));return head;}
/// <summary>
/// Every column is a star weight, so the batch table always spans the card's full width.
/// </summary>
static Grid RowOf(double[]columns){var g=new Grid();foreach(var c in columns)g.ColumnDefinitions.Add(new(){Width=new(c,GridUnitType.Star)});return g;}
}
