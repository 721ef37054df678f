/*
 * Shows a searchable register of sold medicine lines, filtered by schedule (H1, H, X or all) and
 * by period, with a bill detail panel beside the list. Filter changes and debounced search all go
 * through Load, which queries the server and then redraws the header stats, the rows and the side
 * panel. The picked row is tracked by its line id in _picked and drives both the row highlight and
 * the side panel. Counters on each async load let a newer request discard the reply of an older
 * one.
 */
using System.Globalization;
using System.Text.Json.Nodes;
namespace ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
public sealed class H1View : System.Windows.Controls.UserControl {
  readonly ShellView _shell; readonly ZenroZo.Application.ShopServer _api;
  /// <summary>
  /// Limit is both the row cap sent to the server and the number quoted in the footer note. The ten
  /// widths are the ten header and row columns; only the index column has a fixed pixel width.
  /// </summary>
  const int Limit=500; static readonly System.Windows.GridLength[] Columns={new(32),new(11,System.Windows.GridUnitType.Star),
    new(13,System.Windows.GridUnitType.Star),new(13,System.Windows.GridUnitType.Star),
    new(10,System.Windows.GridUnitType.Star),new(9,System.Windows.GridUnitType.Star),
    new(12,System.Windows.GridUnitType.Star),new(16,System.Windows.GridUnitType.Star),
    new(8,System.Windows.GridUnitType.Star),new(5,System.Windows.GridUnitType.Star)};
  /// <summary>
  /// Each keystroke restarts this timer, so a search runs only after 250 ms without typing.
  /// </summary>
  readonly System.Windows.Threading.DispatcherTimer _typing=new(){Interval=System.TimeSpan.FromMilliseconds(250)};
  readonly System.Windows.Controls.TextBox _search=new(); System.Windows.Controls.ComboBox _period=null!,_schedule=null!;
  readonly System.Windows.Controls.DockPanel _header=new(){Margin=new System.Windows.Thickness(0,0,0,8)};
  readonly System.Windows.Controls.StackPanel _rows=new();
  readonly System.Windows.Controls.ContentControl _foot=new(){Focusable=false};
  readonly System.Windows.Controls.ContentControl _side=new(){Focusable=false};
  /// <summary>
  /// These defaults match the initial combo values and the values the clear button restores.
  /// </summary>
  System.Windows.Controls.Border _list=null!; string _q="",_periodKey="thisMonth",_scheduleKey="H1";
  /// <summary>
  /// _ask and _askBill are bumped at the start of every list load and bill load, then compared when
  /// the reply arrives.
  /// </summary>
  List<JsonNode> _items=new(); JsonNode? _page; string? _picked; int _ask,_askBill;

  public H1View(ShellView shell){_shell=shell;_api=shell.Api;Focusable=true;Content=Build();
    _typing.Tick+=async(_,_)=>{_typing.Stop();if(_search.Text.Trim()!=_q){_q=_search.Text.Trim();await Load();}};
    _search.TextChanged+=(_,_)=>{_typing.Stop();_typing.Start();};
    // Arrow keys are left alone while a combo box has focus, so they still change its value.
    PreviewKeyDown+=(_,e)=>{if(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.ComboBox)return;
      if(e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down){
        // FindIndex gives -1 when no row is picked, so Down clamps to row 0 and Up clamps to 0 as
        // well. On the last row, Down stays on that row.
        e.Handled=true;int i=_items.FindIndex(r=>(string)r["lineId"]==_picked);
        if(_items.Count>0)Pick((string)_items[Math.Clamp(i+(e.Key==System.Windows.Input.Key.Down?1:-1),0,_items.Count-1)]["lineId"]!);
      }else if(e.Key==System.Windows.Input.Key.Enter){var r=Picked();
        // Enter opens the picked row's invoice, passing an empty id if the row has no invoiceId.
        if(r!=null){e.Handled=true;_shell.Open("/bills/invoice",new InvoiceView(_shell,(string?)r["invoiceId"]??""));}}};
    Loaded+=async(_,_)=>{Focus();await Load();};Unloaded+=(_,_)=>_typing.Stop();}

  JsonNode? Picked()=>_items.FirstOrDefault(r=>(string)r["lineId"]==_picked);
  System.Windows.UIElement Build(){
    // Without the sales.view permission only a no-access card is built, and _list stays null.
    if(_shell.Info?.Can("sales.view")!=true)return GridKit.Card(GridKit.Words(GridKit.T("md.noAccess"),13,GridKit.B("Ink2")),new System.Windows.Thickness(14));
    _period=ListPage.Combo(GridKit.T("bh.period"),ListPage.Periods,"thisMonth",async k=>{_periodKey=k;await Load();});
    _schedule=ListPage.Combo(GridKit.T("h1.schedule"),new[]{("H1",GridKit.T("h1.s.H1")),
      ("H",GridKit.T("h1.s.H")),("X",GridKit.T("h1.s.X")),("all",GridKit.T("h1.s.all"))},"H1",
      async k=>{_scheduleKey=k;await Load();});
    var clear=GridKit.Outline("Icon.RotateCcw",GridKit.T("ct.clear"),()=>{
      // Clearing the search text goes through the typing timer, so the search reload is debounced
      // like typed input.
      _search.Text="";ListPage.Set(_period,"thisMonth");ListPage.Set(_schedule,"H1");},26);
    _list=GridKit.ListCard(new System.Windows.Controls.Border(),
      new System.Windows.Controls.ContentControl{Content=GridKit.Heads(Columns,new[]{"#",GridKit.T("ud.colDate"),GridKit.T("bh.colNo"),
        GridKit.T("rx.colPatient"),GridKit.T("bh.colMobile"),GridKit.T("h1.colAddress"),
        GridKit.T("rx.colDoctor"),GridKit.T("h1.colMedicine"),
        GridKit.T("h1.colQty"),GridKit.T("h1.colSch")},new HashSet<int>{8})},_rows,_foot);
    RenderHeader();_side.Content=GridKit.Nothing("medicine-jar",GridKit.T("bh.pick"));
    return ListPage.Screen(_header,
      ListPage.Filters((GridKit.SearchBox(_search,GridKit.T("h1.search")),new System.Windows.GridLength(3,System.Windows.GridUnitType.Star)),
        (_period,new System.Windows.GridLength(1.2,System.Windows.GridUnitType.Star)),(_schedule,new System.Windows.GridLength(1.2,System.Windows.GridUnitType.Star)),
        (clear,System.Windows.GridLength.Auto)),ListPage.Body(_list,_side,310));}

  void RenderHeader(){var s=_page?["summary"];_header.Children.Clear();
    _header.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("h1.title"),15,GridKit.B("Ink"),System.Windows.FontWeights.Bold),
      System.Windows.Controls.Dock.Left,new System.Windows.Thickness(0,0,12,0)));
    var stats=GridKit.Stats(new List<System.Windows.FrameworkElement>{
      GridKit.Stat("Icon.ClipboardList",GridKit.T("h1.entries"),s==null?null:GridKit.Count(Js.Whole(s["entries"]))),
      GridKit.Stat("Icon.ReceiptText",GridKit.T("h1.bills"),s==null?null:GridKit.Count(Js.Whole(s["bills"]))),
      GridKit.Stat("Icon.Users",GridKit.T("h1.patients"),s==null?null:GridKit.Count(Js.Whole(s["patients"]))),
      GridKit.Stat("Icon.Pill",GridKit.T("h1.medicines"),s==null?null:GridKit.Count(Js.Whole(s["medicines"])))});
    stats.VerticalAlignment=System.Windows.VerticalAlignment.Center;_header.Children.Add(stats);}
  /// <summary>
  /// Grabbing a new ask number here marks every earlier load still in flight as stale.
  /// </summary>
  async Task Load(){var ask=++_ask;var (from,to)=HistoryRules.PeriodDates(_periodKey,ListPage.Today());
    JsonNode? page;try{page=await _api.Get("/sales/schedule-register",("schedule",_scheduleKey),
        ("q",_q.Length>0?_q:null),("from",from),("to",to),("limit",Limit.ToString(CultureInfo.InvariantCulture)));}
      catch(Exception e) when(e is ZenroZo.Application.ServerError or System.Net.Http.HttpRequestException or TaskCanceledException){page=null;}
    // A newer load has started since this request was sent, so this reply is dropped.
    if(ask!=_ask)return;
    _page=page;_items=ListPage.Items(page);
    // The current pick is kept if it is still in the new list. Otherwise the first row is picked,
    // or nothing when the list is empty.
    if(!_items.Any(r=>(string)r["lineId"]==_picked))_picked=_items.Count>0?(string)_items[0]["lineId"]:null;
    RenderHeader();Render();await RenderSide();}
  void Render(){_rows.Children.Clear();
    if(_items.Count==0)_rows.Children.Add(GridKit.Empty(GridKit.T("h1.none"),GridKit.T("h1.noneHint")));
    // Every cell receives the total column count together with its own column index.
    var last=Columns.Length;
    for(int i=0;i<_items.Count;i++){var r=_items[i];var note=RegisterRules.Note((string?)r["notes"]);
      var row=GridKit.RowGrid(Columns);int c=0;
      var idx=GridKit.Words((i+1).ToString(CultureInfo.InvariantCulture),12.5,GridKit.B("Ink2"));
      idx.TextAlignment=System.Windows.TextAlignment.Center;
      // c advances after each cell. The final schedule cell uses c without advancing it, which
      // places it at index 9, the last column.
      row.Children.Add(GridKit.Cell(idx,c++,30,last,7));
      row.Children.Add(ListPage.Text(RegisterRules.Dmy((string?)r["invoiceDate"]??""),c++,last,GridKit.B("Ink2")));
      row.Children.Add(ListPage.Text((string?)r["invoiceNo"]??"",c++,last,null,System.Windows.FontWeights.SemiBold));
      // A blank or missing patient name is shown as the walk-in label.
      row.Children.Add(ListPage.Text((string?)r["patientName"] is {Length:>0}p?p:GridKit.T("iv.walkIn"),c++,last,null,null,false,true));
      row.Children.Add(ListPage.Text((string?)r["patientPhone"] is {Length:>0}ph?ph:"—",c++,last,GridKit.B("Ink2")));
      row.Children.Add(ListPage.Text((string?)r["patientAddress"] is {Length:>0}a?a:"—",c++,last,GridKit.B("Ink2"),null,false,true));
      row.Children.Add(ListPage.Text(note.Doctor??"—",c++,last,null,null,false,true));
      row.Children.Add(ListPage.Text((string?)r["medicine"]??"",c++,last,null,System.Windows.FontWeights.Medium,false,true));
      row.Children.Add(ListPage.Text(InvoiceRules.QtyShort((string?)r["qty"])+" "+InvoiceRules.UnitWord((string?)r["unit"]??""),
        c++,last,null,null,true));
      row.Children.Add(ListPage.Text((string?)r["schedule"]??"",c,last,GridKit.B("Danger"),
        System.Windows.FontWeights.SemiBold));
      // The ids are copied into locals so the click handlers below capture this row's values
      // rather than the loop variable.
      var id=(string?)r["lineId"];var bill=(string?)r["invoiceId"]??"";
      // The row is highlighted when its id is the picked one, and clicking it picks it.
      var line=GridKit.Line(row,id==_picked,((string?)r["invoiceNo"])+" "+((string?)r["medicine"]),()=>Pick(id));
      line.MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2)_shell.Open("/bills/invoice",new InvoiceView(_shell,bill));};
      _rows.Children.Add(line);}
    var foot=new System.Windows.Controls.DockPanel();
    foot.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("h1.showing",("n",GridKit.Count(_items.Count))),12.5,GridKit.B("Ink2")),
      System.Windows.Controls.Dock.Left));
    // The server's "more" flag means the result was cut at Limit rows, and the footer notes that
    // cap.
    if(_page?["more"]is JsonValue m&&(bool)m)foot.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("h1.more",("n",GridKit.Count(Limit))),12.5,GridKit.Amber,System.Windows.FontWeights.Medium),
      System.Windows.Controls.Dock.Left,new System.Windows.Thickness(12,0,0,0)));
    foot.Children.Add(new System.Windows.Controls.Border());_foot.Content=foot;}
  /// <summary>
  /// Picking the same id again or a null id does nothing. A new pick redraws every row to move the
  /// highlight and reloads the side panel.
  /// </summary>
  void Pick(string? id){if(id==null||id==_picked)return;_picked=id;Render();RenderSide();}
  /// <summary>
  /// With no picked row, or no list when access was denied, the side panel shows the placeholder
  /// instead.
  /// </summary>
  async Task RenderSide(){var row=Picked();if(row==null||_list==null){
    _side.Content=GridKit.Nothing("medicine-jar",GridKit.T("bh.pick"));return;}
    // A bill that finishes loading after a newer pick has begun is discarded instead of being
    // shown.
    var ask=++_askBill;var bill=await BillSide.Load(_api,(string?)row["invoiceId"]??"");
    if(ask!=_askBill)return;_side.Content=BillSide.Panel(_shell,bill,_list);}
}
