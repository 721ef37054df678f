/*
 * Builds the report hub screens for sales, purchases, inventory and accounts. Each public method
 * returns a ReportHubView holding Report entries, and each entry pairs an async loader that calls
 * the shop server with column and stat-card definitions. Loaders fetch JSON, then reshape the rows
 * in place before the grid reads them through the column lambdas: they reverse the order, fill in
 * missing names and add derived fields. Shared helpers turn paise into rupee text and format
 * counts, quantities and dates, showing "—" when a value is absent. Cost and profit columns, and
 * the profit-and-loss report, are added only when the user's info grants product.cost.view, which
 * is checked once each time a hub is built.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Purchase;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Reports;

public static class ReportScreens {
	/// <summary>
	/// One brush shared by every tone lambda that flags overdue, negative, expired or out-of-stock
	/// values.
	/// </summary>
	static readonly System.Windows.Media.Brush Red = GridKit.Hex("#b3261e");

	/// <summary>
	/// Stat cards shared by the day and month sales reports. Each one totals one row field of kind
	/// "money".
	/// </summary>
	static readonly StatDef[] SalesStats = [
		new("rp.c.sales", "salesPaise", "money", "Icon.IndianRupee"),
		new("rp.c.returns", "returnsPaise", "money", "Icon.Undo2"),
		new("rp.c.net", "netPaise", "money", "Icon.Wallet")
	];

	/// <summary>
	/// Reads the field as a whole number of paise through Js.Whole and renders it as rupee text.
	/// </summary>
	static string Money(JsonNode r, string k) => MedicineRules.Rupees(Js.Whole(r[k]));
	static string Num(JsonNode r, string k) => GridKit.Count(Js.Whole(r[k]));
	/// <summary>
	/// A missing quantity is passed on as "0", so it renders as a zero quantity rather than a dash.
	/// </summary>
	static string Qty(JsonNode r, string k) => InvoiceRules.QtyShort(r[k]?.ToString() ?? "0");
	static string Text(JsonNode r, string k) => r[k]?.ToString() is { Length: > 0 } s ? s : "—";
	/// <summary>
	/// Keeps only the first ten characters, so a value with a time part is cut down to its date
	/// before Dmy formats it. Missing values and values shorter than ten characters show the dash.
	/// </summary>
	static string Day(JsonNode r, string k) => r[k]?.ToString() is { Length: >= 10 } s ? InvoiceRules.Dmy(s[..10]) : "—";
	/// <summary>
	/// True both when the key is absent and when it holds JSON null. A stored zero is not null, so
	/// it still renders as an amount.
	/// </summary>
	static bool Null(JsonNode r, string k) => r[k] == null;

	/// <summary>
	/// A missing key gives an empty list. Elements are taken as non-null through the null-forgiving
	/// operator.
	/// </summary>
	static List<JsonNode> Of(JsonNode page, string key) =>
		page[key]?.AsArray().Select(n => n!).ToList() ?? [];

	/// <summary>
	/// Money column whose Sum pair names the field with the "money" kind, so the column gets
	/// totalled.
	/// </summary>
	static Col SumCol(string head, string key, double width, bool bold = false) =>
		new(head, width, r => Money(r, key), true, bold, null, (key, "money"));

	/// <summary>
	/// The day, month and mode reports all load from this single endpoint and differ only in how
	/// they reshape the result.
	/// </summary>
	static Task<JsonNode> SalesOf(ShopServer api, Ask a) => api.Get("/reports/sales", ("from", a.From), ("to", a.To));

	/// <summary>
	/// This is a property, so every access builds fresh Col instances. Both the day and month sales
	/// reports splice it in after their own leading column.
	/// </summary>
	static Col[] SalesDayCols => [
		new("rp.c.bills", 7, r => Num(r, "bills"), true, Sum: ("bills", "count")),
		new("rp.c.cancelled", 8, r => Num(r, "cancelled"), true, Sum: ("cancelled", "count")),
		SumCol("rp.taxable", "taxablePaise", 11, false),
		SumCol("rp.c.gst", "taxPaise", 10, false),
		SumCol("rp.c.sales", "salesPaise", 11, false),
		SumCol("rp.c.returns", "returnsPaise", 10, false),
		SumCol("rp.c.net", "netPaise", 12, bold: true),
		SumCol("rp.c.collected", "paidAtCounterPaise", 12, false)
	];

	public static ReportHubView Sales(ShellView shell) {
		// Decides once per hub build whether the cost and profit columns and stats are spliced in.
		var cost = shell.Info?.Can("product.cost.view") ?? false;
		return new(shell, "rp.sales", [
			new Report("day", "rp.t.day", null, "period", "thisMonth", async (api, a) => {
				var rows = Of(await SalesOf(api, a), "rows");
				// Flips the order the server returned before the rows reach the grid.
				rows.Reverse();
				return rows;
			}, [new Col("rp.c.date", 12, r => Day(r, "date"), Bold: true), ..SalesDayCols], SalesStats, ["date"], "rp.s.date"),
			new Report("month", "rp.t.month", null, "period", "fy", async (api, a) =>
				ReportRules.SalesMonths(Of(await SalesOf(api, a), "rows")),
				[new Col("rp.month", 12, r => PurchaseRules.MonthWord((string?)r["month"] ?? ""), Bold: true), ..SalesDayCols],
				SalesStats, ["month"], "rp.s.month"),
			new Report("customer", "rp.t.customer", null, "period", "thisMonth", async (api, a) => {
				var rows = Of(await api.Get("/reports/parties", ("kind", "customer"), ("from", a.From), ("to", a.To)), "rows");
				// Rows without a customer name get the translated walk-in label, so the customer
				// column shows a word instead of the dash.
				foreach (var r in rows) if (Null(r, "name")) r["name"] = GridKit.T("rp.w.walkin");
				return rows;
			}, [
				new Col("rp.c.customer", 28, r => Text(r, "name"), Bold: true),
				new Col("rp.c.mobile", 14, r => Text(r, "phone")),
				new Col("rp.c.bills", 9, r => Num(r, "bills"), true, Sum: ("bills", "count")),
				SumCol("rp.c.sales", "totalPaise", 14, bold: true),
				SumCol("rp.c.paid", "paidPaise", 14),
				new Col("rp.c.due", 14, r => Js.Whole(r["balancePaise"]) > 0 ? Money(r, "balancePaise") : "—",
					true, Tone: r => Js.Whole(r["balancePaise"]) > 0 ? Red : null)
			],
			[new("rp.c.sales", "totalPaise", "money", "Icon.IndianRupee"), new("rp.c.paid", "paidPaise", "money", "Icon.Wallet"), new("rp.c.bills", "bills", "count", "Icon.Layers")],
			["name", "phone"], "rp.s.customer"),
			new Report("item", "rp.t.item", null, "period", "thisMonth", async (api, a) =>
				Of(await api.Get("/reports/items", ("from", a.From), ("to", a.To)), "items"),
				[
				new Col("rp.c.medicine", cost ? 24 : 34, r => Text(r, "label"), Bold: true),
				new Col("rp.c.sold", 9, r => Qty(r, "qtySold"), true),
				new Col("rp.c.returned", 9, r => Qty(r, "qtyReturned"), true),
				new Col("rp.c.netQty", 9, r => Qty(r, "netQty"), true),
				SumCol("rp.taxable", "taxablePaise", 12, false),
				SumCol("rp.c.amount", "amountPaise", 12, bold: true),
				..!cost ? System.Array.Empty<Col>() : new Col[] {
					new("rp.c.cost", 11, r => Null(r, "costPaise") ? "—" : Money(r, "costPaise"), true, Sum: ("costPaise", "money")),
					new("rp.c.profit", 11, r => Null(r, "profitPaise") ? "—" : Money(r, "profitPaise"), true,
						Tone: r => Js.Whole(r["profitPaise"]) < 0 ? Red : null, Sum: ("profitPaise", "money"))
				}
			],
			[new("rp.c.amount", "amountPaise", "money", "Icon.IndianRupee"), new("rp.taxable", "taxablePaise", "money", "Icon.Layers"),
			..!cost ? System.Array.Empty<StatDef>() : new[] {
				new StatDef("rp.c.profit", "profitPaise", "money", "Icon.ChartColumn")
			}],
			["label"], "rp.s.medicine"),
			new Report("mode", "rp.t.mode", null, "period", "thisMonth", async (api, a) => {
				var d = await SalesOf(api, a);
				// The two per-mode objects are passed as null when they are missing or are not
				// objects. ReportRules.ModeRows turns them into rows carrying receivedPaise and
				// refundedPaise.
				return ReportRules.ModeRows(d["receivedByMode"] as JsonObject, d["refundedByMode"] as JsonObject);
			}, [
				new Col("rp.c.mode", 40, r => Text(r, "name"), Bold: true),
				SumCol("rp.c.received", "receivedPaise", 30, bold: true),
				SumCol("rp.c.paidBack", "refundedPaise", 30)
			],
			[new("rp.c.received", "receivedPaise", "money", "Icon.Wallet"), new("rp.c.paidBack", "refundedPaise", "money", "Icon.Undo2")],
			["name"], "rp.s.mode"),
		], null);
	}

	/// <summary>
	/// Every grouped purchase report uses this one endpoint and changes only the by parameter. The
	/// limit parameter asks for at most 500 rows.
	/// </summary>
	static Func<ShopServer, Ask, Task<Loaded>> Grouped(string by) =>
		async (api, a) => Of(await api.Get("/purchases/report", ("by", by), ("from", a.From), ("to", a.To), ("limit", "500")), "items");

	/// <summary>
	/// Columns shared by several purchase reports. Later variants use with-expressions, which copy
	/// the record, so these shared instances stay unchanged.
	/// </summary>
	static readonly Col PBills = new("rp.c.bills", 7, r => Num(r, "bills"), true, Sum: ("bills", "count"));
	static readonly Col PLines = new("rp.lines", 7, r => Num(r, "lines"), true, Sum: ("lines", "count"));
	static readonly Col PQty = new("rp.qty", 8, r => Qty(r, "qty"), true, Sum: ("qty", "qty"));
	static readonly Col PFree = new("rp.free", 7, r => Qty(r, "freeQty"), true, Sum: ("freeQty", "qty"));
	static readonly Col PTaxable = SumCol("rp.taxable", "taxablePaise", 12, false);
	static readonly Col PGst = SumCol("rp.c.gst", "gstPaise", 10, false);
	static readonly Col PTotal = SumCol("rp.c.total", "totalPaise", 12, bold: true);
	static readonly Col PAvg = new("rp.avgRate", 9, r => Money(r, "avgRatePaise"), true);
	static readonly Col PLast = new("rp.last", 10, r => Day(r, "lastDate"));
	static readonly Col PMedicine = new("rp.c.medicine", 24, r => Text(r, "medicine"), Bold: true);
	static readonly Col PSupplier = new("rp.c.supplier", 20, r => Text(r, "supplier"));
	/// <summary>
	/// Stat cards used by every purchase report that PReport builds.
	/// </summary>
	static readonly StatDef[] PStats = [
		new("rp.c.bills", "bills", "count", "Icon.ReceiptText"),
		new("rp.taxable", "taxablePaise", "money", "Icon.Layers"),
		new("rp.purchaseAmt", "totalPaise", "money", "Icon.IndianRupee")
	];
	/// <summary>
	/// Fixes what the grouped purchase reports have in common: they need purchase.view, use a date
	/// period and show the PStats cards. Only the grouping, columns, search fields and default
	/// period differ.
	/// </summary>
	static Report PReport(string key, string label, string by, Col[] cols, string[] search, string hint, string period = "thisMonth") =>
		new(key, label, Permission: "purchase.view", Dates: "period", Period: period, Load: Grouped(by),
			Cols: cols, Stats: PStats, Search: search, SearchHint: hint);

	public static ReportHubView Purchase(ShellView shell) => new(shell, "rp.purchase", [
		PReport("day", "rp.t.day", "day", [new Col("rp.c.date", 14, r => Day(r, "date"), false, true), PBills, PLines, PQty, PFree, PTaxable, PGst, PTotal], ["date"], "rp.s.date"),
		PReport("month", "rp.t.month", "month", [new Col("rp.month", 14, r => PurchaseRules.MonthWord((string?)r["month"] ?? ""), false, true), PBills, PLines, PQty, PFree, PTaxable, PGst, PTotal], ["month"], "rp.s.month", "fy"),
		PReport("supplier", "rp.t.supplier", "party", [PSupplier with { Width = 30, Bold = true }, PBills, PLines, PTaxable, PGst, PTotal, PLast], ["supplier"], "rp.s.supplier"),
		PReport("item", "rp.t.item", "item", [
			PMedicine, new Col("rp.c.unit", 7, r => InvoiceRules.UnitWord((string?)r["unit"] ?? "")),
			new Col("rp.suppliers", 8, r => Num(r, "suppliers"), true), PBills, PQty, PFree, PAvg, PTotal, PLast
		], ["medicine"], "rp.s.medicine"),
		PReport("category", "rp.t.category", "category", [
			new Col("rp.category", 26, r => (string?)r["category"] is { Length: > 0 } c ? c : GridKit.T("rp.noCategory"), false, true),
			new Col("h1.medicines", 9, r => Num(r, "medicines"), true), PBills, PQty, PTaxable, PGst, PTotal
		], ["category"], "rp.s.category"),
		PReport("itemSupplier", "rp.t.itemSupplier", "itemParty",
			[PMedicine, PSupplier, PBills, PQty, PFree, PAvg, PTotal, PLast], ["medicine", "supplier"], "rp.s.medicineSupplier"),
		PReport("lines", "rp.t.lines", "line", [
			new Col("rp.c.date", 9, r => Day(r, "date")),
			new Col("pl.colNo", 11, r => Text(r, "billNo"), false, true),
			PSupplier with { Width = 16 },
			PMedicine with { Width = 20 },
			PQty with { Width = 9, Show = r => Qty(r, "qty") + " " + InvoiceRules.UnitWord((string?)r["unit"] ?? "") },
			PFree,
			new Col("pu.col.rate", 8, r => Money(r, "ratePaise"), true),
			new Col("pu.col.disc", 6, r => { var v = Js.Whole(r["discountBp"]); return v <= 0 ? "—" : $"{v / 100m:0.##}%"; }, true),
			new Col("pu.col.gst", 6, r => $"{Js.Whole(r["gstRateBp"]) / 100m:0.##}%", true),
			PTotal
		], ["billNo", "supplier", "medicine"], "rp.s.lines"),
		new Report("balance", "rp.t.balance", "purchase.view", "period", "thisMonth", async (api, a) => {
			// The supplier balance report reads the same parties endpoint as the customer report,
			// with kind set to supplier.
			var rows = Of(await api.Get("/reports/parties", ("kind", "supplier"), ("from", a.From), ("to", a.To)), "rows");
			foreach (var r in rows) {
				if (Null(r, "name")) r["name"] = "—";
				// A negative balance counts as money owed to the supplier, so toPayPaise is its
				// negation floored at zero. For example, a balance of -25000 gives 25000, while
				// 12000 gives 0 and shows as the dash. The field is written onto the row so the
				// column total and stat card can add it up.
				r["toPayPaise"] = Math.Max(0L, -Js.Whole(r["balancePaise"]));
			}
			return rows;
		}, [
			new Col("rp.c.supplier", 30, r => Text(r, "name"), Bold: true),
			new Col("rp.c.mobile", 14, r => Text(r, "phone")),
			PBills,
			SumCol("rp.c.purchase", "totalPaise", 14),
			SumCol("rp.c.paid", "paidPaise", 14),
			new Col("rp.c.toPay", 14, r => Js.Whole(r["toPayPaise"]) > 0 ? Money(r, "toPayPaise") : "—", true, true,
				r => Js.Whole(r["toPayPaise"]) > 0 ? Red : null, ("toPayPaise", "money"))
		],
		[new("rp.c.purchase", "totalPaise", "money", "Icon.IndianRupee"), new("rp.c.paid", "paidPaise", "money", "Icon.Wallet"), new("rp.c.toPay", "toPayPaise", "money", "Icon.ReceiptText")],
		["name", "phone"], "rp.s.supplier")
	], null);

	/// <summary>
	/// Follows the server's cursor page by page, asking for 100 rows each time, and stops when
	/// nextCursor is null. It reads at most 50 pages, so no more than 5000 rows come back. The
	/// stock and reorder reports both load through it, and the reorder report passes "reorder" as
	/// the filter.
	/// </summary>
	public static async Task<List<JsonNode>> AllStock(ShopServer api, string? filter = null) {
		var all = new List<JsonNode>();
		string? cursor = null;
		for (var i = 0; i < 50; i++) {
			var page = await api.Get("/stock", ("limit", "100"), ("filter", filter), ("cursor", cursor));
			foreach (var r in Of(page, "items")) {
				// Lifts the first batch's expiry to a top-level field, so Day and the expiry tone
				// lambda can read it by a single key.
				r["firstExpiry"] = (string?)r["firstBatch"]?["expiry"];
				var status = (string?)r["status"];
				// The out and low flags are stored as 1 or 0 so that the reorder report's count
				// stats can sum them into totals of out-of-stock and low-stock items.
				r["isOut"] = status == "out" ? 1 : 0;
				r["isLow"] = status == "low" ? 1 : 0;
				all.Add(r);
			}
			cursor = (string?)page["nextCursor"];
			if (cursor == null) break;
		}
		return all;
	}

	public static ReportHubView Inventory(ShellView shell) {
		var cost = shell.Info?.Can("product.cost.view") ?? false;
		var today = ListPage.Today();
		// The first-expiry tone compares against today and a date 90 days ahead. An expiry before
		// today is red, one up to 90 days away is amber, and later ones get no tone. The ordinal
		// string comparison is correct only while both dates use the same sortable text form.
		var soon = HistoryRules.AddDays(today, 90);
		// The value column and value stat are built once and spliced into the stock, expiry and
		// movement reports. Both are empty when the user cannot view cost.
		var value = !cost ? System.Array.Empty<Col>() : new Col[] {
			new("rp.c.value", 11, r => Null(r, "valuePaise") ? "—" : Money(r, "valuePaise"), true, Sum: ("valuePaise", "money"))
		};
		var valueStats = !cost ? System.Array.Empty<StatDef>() : new[] {
			new StatDef("rp.c.value", "valuePaise", "money", "Icon.IndianRupee")
		};
		// A local function, so each report that calls it gets its own MRP column instance.
		Col Mrp() => new("rp.c.mrp", 10, r => Null(r, "mrpPaise") ? "—" : Money(r, "mrpPaise"), true);
		// This single status column is shared by the stock and reorder reports. Out-of-stock rows
		// are red and low-stock rows are amber.
		var status = new Col("rp.c.status", 10, r => Word(r, "status"),
			Tone: r => (string?)r["status"] switch { "out" => Red, "low" => GridKit.Amber, _ => null });
		return new(shell, "rp.inventory", [
			new Report("stock", "rp.t.stock", "stock.view", "none", "thisMonth", async (api, _) => await AllStock(api), [
				new Col("rp.c.medicine", cost ? 28 : 36, r => Text(r, "label"), Bold: true),
				new Col("rp.c.stock", 12, r => QtyUnit(r, "qty"), true),
				new Col("rp.c.batches", 8, r => Num(r, "batches"), true),
				new Col("rp.c.firstExpiry", 10, r => Day(r, "firstExpiry"),
					Tone: r => (string?)r["firstExpiry"] is not { } e ? null
						: string.CompareOrdinal(e, today) < 0 ? Red
						: string.CompareOrdinal(e, soon) <= 0 ? GridKit.Amber : null),
				Mrp(),
				..!cost ? System.Array.Empty<Col>() : new Col[] {
					new("rp.c.costRate", 10, r => Null(r, "purchasePricePaise") ? "—" : Money(r, "purchasePricePaise"), true)
				},
				..value,
				status
			],
			[..valueStats, new StatDef("rp.c.batches", "batches", "count", "Icon.Boxes")],
			["label", "alias", "barcode", "brand", "rack"], "rp.s.medicine"),
			new Report("expiry", "rp.t.expiry", "stock.view", "expiry", "thisMonth", async (api, a) =>
				Of(await api.Get("/reports/expiry", ("days", a.Days.ToString(CultureInfo.InvariantCulture))), "items"),
				[
				new Col("rp.c.medicine", 30, r => Text(r, "label"), Bold: true),
				new Col("rp.c.batch", 13, r => Text(r, "batchNo")),
				new Col("rp.c.expiry", 11, r => Day(r, "expiry"), Tone: r => (string?)r["status"] == "expired" ? Red : GridKit.Amber),
				new Col("rp.c.qty", 11, r => QtyUnit(r, "qty"), true),
				new Col("rp.c.status", 11, r => Word(r, "status"), Tone: r => (string?)r["status"] == "expired" ? Red : GridKit.Amber),
				..value
			],
			valueStats, ["label", "batchNo"], "rp.s.batch"),
			new Report("movement", "rp.t.movement", "stock.view", "period", "month", async (api, a) =>
				Of(await api.Get("/reports/movement", ("from", a.From), ("to", a.To)), "items"),
				[
				new Col("rp.c.medicine", 30, r => Text(r, "label"), Bold: true),
				new Col("rp.c.speed", 9, r => Word(r, "kind"),
					Tone: r => (string?)r["kind"] switch { "dead" => Red, "slow" => GridKit.Amber, "fast" => GridKit.B("Sales"), _ => null }),
				new Col("rp.c.stock", 11, r => QtyUnit(r, "stockQty"), true),
				new Col("rp.c.sold", 9, r => Qty(r, "soldQty"), true),
				new Col("rp.c.lastSold", 11, r => Day(r, "lastSold")),
				new Col("rp.c.daysLeft", 9, r => Null(r, "daysLeft") ? "—" : Num(r, "daysLeft"), true),
				..value
			],
			valueStats, ["label", "kind"], "rp.s.medicine"),
			new Report("reorder", "rp.t.reorder", "stock.view", "none", "thisMonth", async (api, _) => await AllStock(api, "reorder"), [
				new Col("rp.c.medicine", 34, r => Text(r, "label"), Bold: true),
				new Col("rp.c.stock", 12, r => QtyUnit(r, "qty"), true),
				new Col("rp.c.lowLevel", 11, r => Null(r, "lowStockQty") ? "—" : Qty(r, "lowStockQty"), true),
				new Col("rp.c.rack", 10, r => Text(r, "rack")),
				Mrp(),
				status
			],
			[new("rp.w.out", "isOut", "count", "Icon.PackageX"), new("rp.w.low", "isLow", "count", "Icon.TriangleAlert")],
			["label", "rack", "brand"], "rp.s.medicine")
		], null);
	}

	/// <summary>
	/// Builds either the receivables or the payables ageing report. The payables report ("pay")
	/// needs purchase.view and any other kind needs party.view. ReportRules.AgeRows turns the
	/// server's parties array into rows with bucket fields d0 through d91. The oldest bucket is
	/// toned red whenever it is non-zero.
	/// </summary>
	static Report Ageing(string kind) => new(kind, kind == "receive" ? "rp.t.receive" : "rp.t.pay",
		kind == "pay" ? "purchase.view" : "party.view", "none", "thisMonth",
		async (api, _) => ReportRules.AgeRows((await api.Get("/reports/ageing", ("kind", kind)))["parties"] as JsonArray),
		[
			new Col("rp.c.party", 24, r => Text(r, "name"), Bold: true),
			new Col("rp.c.mobile", 13, r => Text(r, "phone")),
			SumCol("rp.c.d0", "d0", 10),
			SumCol("rp.c.d31", "d31", 10),
			SumCol("rp.c.d61", "d61", 10),
			SumCol("rp.c.d91", "d91", 10) with { Tone = r => Js.Whole(r["d91"]) > 0 ? Red : null },
			SumCol("rp.c.total", "openPaise", 12, bold: true),
			new Col("rp.c.oldest", 10, r => GridKit.T("rp.w.days", ("n", Js.Whole(r["oldestDays"]).ToString(CultureInfo.InvariantCulture))), true)
		],
		[
			new("rp.c.total", "openPaise", "money", kind == "receive" ? "Icon.ArrowDownLeft" : "Icon.ArrowUpRight"),
			new("rp.c.d91", "d91", "money", "Icon.Wallet")
		],
		["name", "phone"], "rp.s.party");

	public static ReportHubView Accounts(ShellView shell) {
		var cost = shell.Info?.Can("product.cost.view") ?? false;
		// The day book opens on today's entries by default, whereas most other reports default to
		// this month.
		var daybook = new Report("daybook", "rp.t.daybook", null, "period", "today", async (api, a) => {
			var rows = Of(await api.Get("/reports/daybook", ("from", a.From), ("to", a.To)), "entries");
			foreach (var r in rows) {
				// Stores the translated entry type on the row, so the type column shows it as
				// plain text and the search field list can name typeWord.
				r["typeWord"] = GridKit.T("rp.w." + (string?)r["type"]);
				// An empty or missing mode becomes an empty string, which Text then displays as
				// the dash.
				r["modeWord"] = (string?)r["mode"] is { Length: > 0 } m ? ReportRules.ModeName(m) : "";
			}
			return rows;
		}, [
			new Col("rp.c.time", 13, r => ListPage.When(r["at"])),
			new Col("rp.c.type", 12, r => Text(r, "typeWord"), Bold: true),
			new Col("rp.c.ref", 13, r => Text(r, "ref")),
			new Col("rp.c.party", 20, r => Text(r, "party")),
			new Col("rp.c.mode", 8, r => Text(r, "modeWord")),
			SumCol("rp.c.amount", "amountPaise", 11),
			SumCol("rp.c.in", "moneyInPaise", 11) with {
				Show = r => Js.Whole(r["moneyInPaise"]) != 0 ? Money(r, "moneyInPaise") : "—",
				Tone = r => Js.Whole(r["moneyInPaise"]) != 0 ? GridKit.B("Sales") : null
			},
			SumCol("rp.c.out", "moneyOutPaise", 11) with {
				Show = r => Js.Whole(r["moneyOutPaise"]) != 0 ? Money(r, "moneyOutPaise") : "—",
				Tone = r => Js.Whole(r["moneyOutPaise"]) != 0 ? Red : null
			}
		],
		[new("rp.c.in", "moneyInPaise", "money", "Icon.ArrowDownLeft"), new("rp.c.out", "moneyOutPaise", "money", "Icon.ArrowUpRight")],
		["typeWord", "ref", "party", "modeWord"], "rp.s.daybook");
		// Without cost permission this is an empty array, so the spread below adds nothing and the
		// day book is followed directly by the two ageing reports.
		Report[] pnl = !cost ? [] : [
			new Report("pnl", "rp.t.pnl", null, "period", "fy", async (api, a) => {
				var rows = Of(await api.Get("/reports/pnl", ("from", a.From), ("to", a.To)), "months");
				// Bank charges minus interest go into one derived column. For example, 5000 of
				// charges and 2000 of interest give 3000.
				foreach (var r in rows) r["otherPaise"] = Js.Whole(r["bankChargesPaise"]) - Js.Whole(r["interestPaise"]);
				// Reverses the server's month order, as the daily sales report does.
				rows.Reverse();
				return rows;
			}, [
				new Col("rp.month", 11, r => PurchaseRules.MonthWord((string?)r["month"] ?? ""), Bold: true),
				SumCol("rp.c.sales", "salesPaise", 11),
				SumCol("rp.c.returns", "returnsPaise", 10),
				SumCol("rp.c.netSales", "netSalesPaise", 11),
				SumCol("rp.c.cost", "cogsPaise", 11),
				SumCol("rp.c.gross", "grossPaise", 11),
				SumCol("rp.c.expenses", "expensesPaise", 10),
				SumCol("rp.c.bank", "otherPaise", 9),
				SumCol("rp.c.netProfit", "netPaise", 12, bold: true) with { Tone = r => Js.Whole(r["netPaise"]) < 0 ? Red : GridKit.B("Sales") }
			],
			[new("rp.c.netSales", "netSalesPaise", "money", "Icon.IndianRupee"), new("rp.c.gross", "grossPaise", "money", "Icon.ChartColumn"), new("rp.c.netProfit", "netPaise", "money", "Icon.Wallet")],
			["month"], "rp.s.month")
		];
		// Fixes the order of reports in the accounting hub: the day book, then profit and loss
		// when permitted, then receivables ageing and payables ageing.
		return new(shell, "rp.accounting", [daybook, ..pnl, Ageing("receive"), Ageing("pay")], null);
	}

	/// <summary>
	/// Translates a coded row value through the "rp.w." key prefix. A missing value leaves just the
	/// bare prefix as the key.
	/// </summary>
	internal static string Word(JsonNode r, string k) => GridKit.T("rp.w." + (string?)r[k]);

	/// <summary>
	/// Appends the row's unit word to the formatted quantity. A missing unit is passed to UnitWord
	/// as an empty string.
	/// </summary>
	internal static string QtyUnit(JsonNode r, string k) => Qty(r, k) + " " + InvoiceRules.UnitWord((string?)r["unit"] ?? "");
}
