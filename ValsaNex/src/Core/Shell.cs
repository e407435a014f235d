/*
 * Contracts between a WPF shell and its pages. Pages can be shown with an argument, invalidated,
 * optionally handle going back and supply arguments for smoke runs. Startup hooks get the shell,
 * which offers toolbar, status, progress, string-keyed navigation and reloading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNex.Core;

public interface IPage
{
    Task ShowAsync(object arg);
    void Invalidate();
}

public interface IPageBack
{
    bool GoBack();
}

public interface IShell
{
    Window Window { get; }
    /// <summary>
    /// Returns the created button to the caller.
    /// </summary>
    Button AddToolbarButton(string text, string glyph, Func<Task> action, string group, string tooltip = null);
    void SetStatus(string text);
    void SetProgress(double? percent, string text = null);
    void Navigate(string page, object arg = null);
    Task ReloadAllAsync();
}

public interface ISmokePage
{
    IEnumerable<object> SmokeArgs();
}

public interface IStartup
{
    int Order { get; }
    Task InitAsync(IShell shell);
}
