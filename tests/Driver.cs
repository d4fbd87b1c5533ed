using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs a program's Main on an STA thread in an application domain whose base folder is a laid-out
/// root, as if the program had been started from there, and drives its windows from the test.
/// </summary>
public sealed class Driver : MarshalByRefObject
{
    private Thread thread;
    private int exitCode;
    private Form window;
    private volatile bool clicked;

    public static Driver Open(string root, string program, params string[] args)
    {
        var domain = AppDomain.CreateDomain(root, null, new AppDomainSetup { ApplicationBase = root });
        var driver = (Driver)domain.CreateInstanceFromAndUnwrap(typeof(Driver).Assembly.Location, typeof(Driver).FullName);
        driver.Start(program, args);
        return driver;
    }

    public void Start(string program, string[] args)
    {
        var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)).EntryPoint;
        thread = new Thread(() => exitCode = (int)main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { args }));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static void Wait(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            if (i == 1200) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    private static Form Find(Func<Form, bool> match)
    {
        Form found = null;
        Wait(delegate
        {
            try { foreach (Form form in Application.OpenForms) if (form.IsHandleCreated && match(form)) found = form; }
            catch (InvalidOperationException) { }
            return found != null;
        });
        return found;
    }

    private Form Window()
    {
        return window ?? (window = Find(form => form.GetType() == typeof(Form)));
    }

    private T Call<T>(Func<T> read)
    {
        return (T)Window().Invoke(read);
    }

    /// <summary>The window's controls, in the order BuildForm adds them.</summary>
    private Control Part(int index)
    {
        return Window().Controls[0].Controls[index];
    }

    public string Title()
    {
        return Call(() => Window().Text + "|" + Window().RightToLeft);
    }

    /// <summary>Picks the action and folder and clicks Continue, without waiting for its handler.</summary>
    public void Continue(int action, string folder)
    {
        clicked = false;
        Window().BeginInvoke((MethodInvoker)delegate
        {
            ((ComboBox)Part(0)).SelectedIndex = action;
            Part(2).Text = folder;
            ((Button)Part(6)).PerformClick();
            clicked = true;
        });
    }

    /// <summary>Answers the next message box and returns its caption and text.</summary>
    public string Answer(DialogResult answer)
    {
        var box = Find(form => form.GetType().Name == "MessageBoxForm");
        var text = box.Text + "\n" + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((MethodInvoker)delegate { box.DialogResult = answer; });
        Wait(() => !box.Visible);
        return text;
    }

    /// <summary>Waits for the Continue handler to finish and returns the result label.</summary>
    public string Result()
    {
        Wait(() => clicked && Call(() => Part(6).Enabled));
        return Call(() => Part(4).Text);
    }

    public int Exit()
    {
        if (window != null) window.BeginInvoke((MethodInvoker)window.Close);
        if (!thread.Join(60000)) throw new TimeoutException();
        return exitCode;
    }
}
