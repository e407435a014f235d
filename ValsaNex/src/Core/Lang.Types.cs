/*
 * Keeps one WPF element under watch so that changes to its visible text reach Lang again. Attach
 * subscribes to value changes of the element's text, content, header and tooltip. On Unloaded,
 * ElementWatch drops those subscriptions and clears WatchedProperty. On the next Loaded it runs
 * ApplyOne only if that flag is still false.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNex.Core
{
    /// <summary>
    /// Zweisprachige Oberfläche (Deutsch / English).
    ///
    /// Sichtbarer Text wird im Code als deutsche Zeichenkette geschrieben.
    /// Lang.T() übersetzt sie.
    ///
    /// Ändern sich Text, Inhalt, Überschrift oder Tooltip eines Elements,
    /// wird es erneut übersetzt.
    /// </summary>
    public static partial class Lang
    {
        private sealed class Tpl
        {
            public string Key, Head, Tail;
            public string[] Lits;
            public int LitLen;
            public int[] Idx;
            public Regex Rx;
        }

        private sealed class ElementWatch
        {
            public FrameworkElement fe;
            internal void Attach() {
                // Only properties the element type has are hooked: Text for TextBlock, Content for
                // any ContentControl except Window, Header for HeaderedContentControl, and the
                // tooltip for every element.
                if (fe is TextBlock) _dText.AddValueChanged(fe, OnTextChanged);
                if (fe is ContentControl && !(fe is Window)) _dContent.AddValueChanged(fe, OnContentChanged);
                if (fe is HeaderedContentControl) _dHeader.AddValueChanged(fe, OnHeaderChanged);
                _dTip.AddValueChanged(fe, OnTipChanged);
            }
            internal void Detach() {
                // All four handlers are removed whatever the element type, covering whichever
                // subset Attach added.
                _dText.RemoveValueChanged(fe, OnTextChanged);
                _dContent.RemoveValueChanged(fe, OnContentChanged);
                _dHeader.RemoveValueChanged(fe, OnHeaderChanged);
                _dTip.RemoveValueChanged(fe, OnTipChanged);
            }
            /// <summary>
            /// The flag is cleared after detaching, so OnLoaded treats the element as unwatched
            /// when it loads again.
            /// </summary>
            internal void OnUnloaded(object sender, RoutedEventArgs e) { Detach(); fe.SetValue(Lang.WatchedProperty, false); }
            /// <summary>
            /// An element still flagged as watched is skipped, so a repeated Loaded does not apply
            /// it twice.
            /// </summary>
            internal void OnLoaded(object sender, RoutedEventArgs e) { if (!(bool)fe.GetValue(Lang.WatchedProperty)) ApplyOne(fe); }
        }
    }
}
