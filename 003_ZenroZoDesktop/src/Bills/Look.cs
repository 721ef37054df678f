/*
 * Holds a key, a name and seven further strings as one immutable value; nothing in this code
 * derives anything from them.
 */
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Ui;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Application = System.Windows.Application;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// As a positional record, two instances compare equal only when all nine strings match.
/// </summary>
public sealed record Look(
    string Key, string Name, string Dark, string Mid, string Soft, string Line,
    string Header, string Table, string Footer);
