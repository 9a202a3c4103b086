// Stand-in for the Eto UI that Rhino ships (Eto.Forms, Eto.Drawing; not served here): controls
// that keep their state and their one parent; nothing is drawn, and the web view runs no
// JavaScript: it raises DocumentLoading for each navigation and prints the scripts it is given.
using System.ComponentModel;
using Rhino;

namespace Eto.Drawing
{
  public struct Size
  {
    public int Width, Height;
    public Size(int width, int height) { Width = width; Height = height; }
  }
}

namespace Eto.Forms
{
  public class Application
  {
    public static Application Instance { get; } = new();
    // Rhino's UI loop runs it once the command line that is running has ended.
    public void AsyncInvoke(Action action) => RhinoApp.Defer(action);
  }

  public class Control
  {
    public Control Parent { get; internal set; }
    public bool Visible { get; set; } = true;
    protected internal virtual void OnUnLoad(EventArgs e) { }
  }

  public class Panel : Control
  {
    Control _content;

    // A control has one parent: made the content here, it leaves the one it had.
    public Control Content
    {
      get => _content;
      set
      {
        if (value?.Parent is Panel held && held != this) held.Content = null;
        var old = _content;
        _content = value;
        if (value != null) value.Parent = this;
        if (old != null && old != value) { old.Parent = null; old.OnUnLoad(EventArgs.Empty); }
      }
    }
  }

  public class Window : Panel
  {
    public Window() => Visible = false;
    public event EventHandler<EventArgs> Closed;
    public string Title { get; set; }
    public Drawing.Size ClientSize { get; set; }
    public Drawing.Size MinimumSize { get; set; }
    public bool Resizable { get; set; }
    public bool Maximizable { get; set; }
    public bool Minimizable { get; set; }
    public Window Owner { get; set; }
    public void BringToFront() { }   // there is no screen to raise it on

    public void Close()
    {
      Visible = false;
      Closed?.Invoke(this, EventArgs.Empty);
    }
  }

  public class Form : Window
  {
    public void Show() => Visible = true;
  }

  public class Label : Control
  {
    public string Text { get; set; }
  }

  public class Button : Control
  {
    public string Text { get; set; }
    public event EventHandler<EventArgs> Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
  }

  public class StackLayoutItem
  {
    public StackLayoutItem(Control control, bool expand = false) => Control = control;
    public Control Control { get; }
    public static implicit operator StackLayoutItem(Control control) => new(control);
  }

  public class StackLayout : Control
  {
    public StackLayout(params StackLayoutItem[] items)
    {
      Items.AddRange(items);
      foreach (var item in items) item.Control.Parent = this;
    }

    public List<StackLayoutItem> Items { get; } = new();
  }

  public class WebViewLoadingEventArgs : CancelEventArgs
  {
    public WebViewLoadingEventArgs(Uri uri) => Uri = uri;
    public Uri Uri { get; }
  }

  public class WebView : Control
  {
    Uri _url;
    public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
    public List<string> Scripts { get; } = new();   // every script run in the page, in order

    // A navigation: DocumentLoading may cancel it.
    public Uri Url
    {
      get => _url;
      set
      {
        var e = new WebViewLoadingEventArgs(value);
        DocumentLoading?.Invoke(this, e);
        if (!e.Cancel) _url = value;
      }
    }

    public string ExecuteScript(string script)
    {
      Scripts.Add(script);
      Console.WriteLine("[page] " + script);
      return null;
    }
  }
}
