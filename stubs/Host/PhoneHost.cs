// Stand-in do telefone (aparelho Android + plataforma MAUI), para rodar e testar o app aqui:
// inicia o app como o Android (Application [Application] e atividade MainLauncher), mostra a janela
// criada e o usa por comandos digitados (Run), lendo a página atual, alertas e imagens.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Android.App;
using Android.Views;
using Android.Widget;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Window = Microsoft.Maui.Controls.Window;

namespace RalmeLia.Host;

public sealed class PhoneHost(TextWriter? output = null) : IDisposable
{
    public const string Help = """
        comandos (um por linha):
          show                        página atual: título, toolbar, campos, textos, botões, listas (* = selecionada)
          set <nome> <texto>          texto de uma Entry/Editor
          click <nome ou texto>       botão ou item da toolbar
          enter <nome>                Completed de uma Entry (tecla Enter)
          select <lista> [<i> ...]    seleciona as linhas i de uma CollectionView (sem índices: limpa)
          pick <picker> <i>           item i de um Picker
          touch down|move|up <x> <y> [<larg> <alt>]   toque na imagem da página (view padrão 360x203)
          answer <botão>              responde o alerta de cima (accept/cancel valem; num prompt, o texto)
          back                        botão voltar do Android
          wait <ms>                   espera, com a UI rodando
          help | quit
        """;

    private readonly TextWriter _out = output ?? Console.Out;
    private readonly List<string> _lines = new();
    private readonly List<(string Line, string?[] Buttons, Func<string, bool> Answer)> _dialogs = new();
    private IMauiContext? _context;
    private Page? _shown;

    public UiThread Ui => UiThread.Instance;
    public Window? Window { get; private set; }
    // Tamanho dado às views de imagem (o comando touch pode mudar).
    public int ViewW { get; set; } = 360;
    public int ViewH { get; set; } = 203;
    // Quanto esperar depois de cada comando para o app assentar.
    public int SettleMs { get; set; } = 200;
    public bool Quit { get; private set; }
    // Tudo o que o host escreveu até agora.
    public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    public Page? CurrentPage => Ui.Invoke(Current);
    // A linha impressa do alerta de cima, ou null.
    public string? Alert => Ui.Invoke(() => _dialogs.Count > 0 ? _dialogs[^1].Line : null);
    public T Invoke<T>(Func<T> func) => Ui.Invoke(func);

    public void Start(string dataFolder, string appAssembly = "RalmeLia.Mobile")
    {
        var data = Directory.CreateDirectory(dataFolder).FullName;
        DispatcherProvider.SetCurrent(Ui); // antes do app: o MauiApp pega dele o dispatcher (e o MainThread)
        Ui.Idle = CheckPage;
        Ui.Error = e => Emit($"[erro] não tratada no app: {e.GetType().Name}: {e.Message}");
        Ui.Invoke(() =>
        {
            Essentials.Install(this, data);
            var types = Assembly.Load(appAssembly).GetTypes();
            var appType = types.Single(t => t.IsDefined(typeof(ApplicationAttribute)));
            ((Android.App.Application)Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!).OnCreate();
            Action<MauiAppCompatActivity, IWindow> onWindow = (_, w) => ShowWindow((Window)w);
            MauiAppCompatActivity.WindowCreated += onWindow;
            try { ((Activity)Activator.CreateInstance(types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true))!).PerformCreate(null); }
            finally { MauiAppCompatActivity.WindowCreated -= onWindow; }
        });
        Settle();
    }

    private void ShowWindow(Window window)
    {
        Window = window;
        _context = new MauiContext(new WindowServices(MauiApplication.Current.Services, this));
        window.Handler = WithContext(new WindowHandler());
        Attach(window.Page);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    private T WithContext<T>(T handler) where T : IElementHandler { handler.SetMauiContext(_context!); return handler; }

    // Dá handlers a uma página e às imagens dela, como a plataforma ao mostrá-la.
    public void Attach(Element? element)
    {
        if (element is not Page page || _context == null) return;
        if (page.Handler == null) page.Handler = WithContext(new PageHandler(this));
        var names = Names(page);
        foreach (var img in Tree(page, false).OfType<Image>().Where(i => i.Handler == null))
            img.Handler = WithContext(new ImageHandler(this, names.GetValueOrDefault(img) ?? img.StyleId ?? "Image"));
    }

    // Fecha a atividade: a janela é destruída (as páginas recebem Disappearing).
    public void Dispose()
    {
        if (Ui.Idle == CheckPage) Ui.Idle = null;
        try { if (Window != null) Ui.Invoke(() => ((IWindow)Window).Destroying()); }
        catch (Exception e) { Emit($"[erro] ao fechar: {e.Message}"); }
    }

    // Executa um comando; devolve as linhas escritas durante ele e o assentamento que segue.
    public IReadOnlyList<string> Run(string command)
    {
        int start;
        lock (_lines) start = _lines.Count;
        var (cmd, rest) = Split(command.Trim());
        try
        {
            if (cmd == "wait") Thread.Sleep(int.Parse(rest));
            else if (cmd == "quit") Quit = true;
            else if (cmd.Length > 0) Ui.Invoke(() => Execute(cmd, rest));
        }
        catch (Exception e) { Emit($"[erro] {(e is TargetInvocationException { InnerException: { } inner } ? inner : e).Message}"); }
        if (!Quit) Settle();
        lock (_lines) return _lines.GetRange(start, _lines.Count - start);
    }

    private void Execute(string cmd, string rest)
    {
        var page = Current() ?? throw new InvalidOperationException("nenhuma página");
        var (name, text) = Split(rest);
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "help": foreach (var l in Help.Split('\n')) Emit(l); break;
            case "show": Show(page); break;
            case "set": Find<InputView>(page, name).Text = text; break;
            case "enter": Find<Entry>(page, name).SendCompleted(); break;
            case "click": Click(page, rest); break;
            case "select": Select(Find<ItemsView>(page, name), args.Skip(1).Select(int.Parse)); break;
            case "pick": Find<Picker>(page, name).SelectedIndex = int.Parse(text); break;
            case "touch": Touch(page, args); break;
            case "answer":
                var d = _dialogs.Count > 0 ? _dialogs[^1] : throw new InvalidOperationException("nenhum alerta aberto");
                if (!d.Answer(rest)) throw new ArgumentException($"o alerta não tem '{rest}': {string.Join(" / ", d.Buttons.OfType<string>())}");
                _dialogs.Remove(d);
                break;
            case "back":
                if (((IWindow)Window!).BackButtonClicked()) break;
                if (Window.Navigation.ModalStack.Count > 0) _ = Window.Navigation.PopModalAsync();
                else Emit("[back] página raiz: o Android fecharia a atividade");
                break;
            default: throw new ArgumentException($"comando desconhecido '{cmd}' (veja help)");
        }
    }

    private static void Click(Page page, string target)
    {
        var names = Names(page);
        var byName = Tree(page, false).OfType<Button>().FirstOrDefault(b => names.GetValueOrDefault(b) == target || b.StyleId == target);
        var tool = page.ToolbarItems.FirstOrDefault(t => t.Text == target);
        var button = byName ?? (tool == null ? Tree(page, true).OfType<Button>().FirstOrDefault(b => b.Text == target) : null);
        if (button != null)
        {
            if (!button.IsEnabled) throw new InvalidOperationException($"botão '{target}' desabilitado");
            button.SendClicked();
        }
        else if (tool != null) ((IMenuItemController)tool).Activate();
        else throw new ArgumentException($"não há botão nem item de toolbar '{target}'");
    }

    private static void Select(ItemsView list, IEnumerable<int> indexes)
    {
        var rows = Rows(list).Where(r => !r.Header).Select(r => r.Item).ToList();
        var items = indexes.Select(i => i >= 0 && i < rows.Count ? rows[i] : throw new ArgumentException($"não há linha {i} ({rows.Count} linhas)")).ToList();
        if (list is not SelectableItemsView { SelectionMode: not SelectionMode.None } s) throw new InvalidOperationException("a lista não permite seleção");
        if (s.SelectionMode == SelectionMode.Multiple) s.UpdateSelectedItems(items!);
        else s.SelectedItem = items.FirstOrDefault();
    }

    private void Touch(Page page, string[] a)
    {
        var action = a.Length < 3 ? throw new ArgumentException("uso: touch down|move|up <x> <y> [<larg> <alt>]") : a[0] switch
        {
            "down" => MotionEventActions.Down, "move" => MotionEventActions.Move, "up" => MotionEventActions.Up,
            _ => throw new ArgumentException("touch down|move|up")
        };
        Attach(page);
        var view = Tree(page, true).OfType<Image>().Select(i => i.Handler?.PlatformView).OfType<ImageView>().FirstOrDefault()
            ?? throw new InvalidOperationException("nenhuma imagem na página");
        float x = float.Parse(a[1], CultureInfo.InvariantCulture), y = float.Parse(a[2], CultureInfo.InvariantCulture);
        if (a.Length >= 5) view.Layout(0, 0, ViewW = int.Parse(a[3]), ViewH = int.Parse(a[4]));
        long now = Environment.TickCount64;
        bool handled = view.DispatchTouchEvent(MotionEvent.Obtain(now, now, action, x, y, 0));
        Emit($"[touch] {a[0]} {x},{y} em {view.Width}x{view.Height}: {(handled ? "tratado" : "ignorado")}");
    }

    // Diálogos: o AlertManager do MAUI os pede aos serviços da janela (WindowServices); ficam abertos até o answer.
    public Func<Page, AlertArguments, Task<bool>> AlertHandler => (_, a) =>
    {
        Open($"[alert] {a.Title} | {a.Message}", [a.Accept, a.Cancel], t =>
            Is(t, a.Accept) || a.Accept != null && Is(t, "accept") ? Done(a.Result, true)
            : (Is(t, a.Cancel) || Is(t, "cancel") || Is(t, "accept")) && Done(a.Result, false));
        return a.Result.Task;
    };

    public Func<Page, ActionSheetArguments, Task<string>> ActionSheetHandler => (_, a) =>
    {
        string?[] buttons = [.. a.Buttons, a.Destruction, a.Cancel];
        Open($"[actionsheet] {a.Title}", buttons, t =>
            (buttons.FirstOrDefault(b => Is(t, b)) ?? (Is(t, "cancel") ? a.Cancel ?? "" : null)) is { } chosen && Done(a.Result, chosen));
        return a.Result.Task;
    };

    public Func<Page, PromptArguments, Task<string>> PromptHandler => (_, a) =>
    {
        Open($"[prompt] {a.Title} | {a.Message}", [a.Accept, a.Cancel], t => Done(a.Result, Is(t, a.Cancel) ? null! : t));
        return a.Result.Task;
    };

    private static bool Done<T>(TaskCompletionSource<T> result, T value) { result.TrySetResult(value); return true; }
    private static bool Is(string text, string? button) => string.Equals(text.Trim(), button, StringComparison.OrdinalIgnoreCase);

    private void Open(string line, string?[] buttons, Func<string, bool> answer)
    {
        line = $"{line} | {string.Join(" / ", buttons.OfType<string>())}".Replace("\n", "\\n");
        _dialogs.Add((line, buttons, answer));
        Emit(line);
    }

    private Page? Current()
    {
        var modals = Window?.Navigation.ModalStack;
        Page? page = modals?.Count > 0 ? modals[^1] : Window?.Page;
        while (page is IPageContainer<Page> { CurrentPage: { } inner }) page = inner;
        return page;
    }

    // Quando a fila da UI esvazia: dá handlers ao que apareceu e anuncia a troca de página.
    private void CheckPage()
    {
        if (Window == null) return;
        Attach(Window.Page);
        foreach (var modal in Window.Navigation.ModalStack) Attach(modal);
        var page = Current();
        if (page == null || page == _shown) return;
        Attach(page);
        var old = _shown;
        _shown = page;
        Emit($"[page] {page.Title} ({page.GetType().Name})");
        old?.SendDisappearing(); // o MAUI já os manda ao navegar; repetidos não têm efeito
        page.SendAppearing();
    }

    private void Show(Page page)
    {
        Attach(page);
        var names = Names(page);
        Emit($"{page.Title} ({page.GetType().Name})");
        if (page.ToolbarItems.Count > 0) Emit("  toolbar: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text)));
        foreach (var e in Tree(page, true))
        {
            var n = names.TryGetValue(e, out var nm) ? nm + " " : "";
            switch (e)
            {
                case InputView iv: Emit($"  entry {n}\"{iv.Text}\"{(string.IsNullOrEmpty(iv.Text) ? $" ({iv.Placeholder})" : "")}"); break;
                case Label l: Emit($"  label {n}\"{TextOf(l)}\""); break;
                case Button b: Emit($"  button {n}\"{b.Text}\"{(b.IsEnabled ? "" : " (desabilitado)")}"); break;
                case Picker p:
                    Emit($"  picker {n}\"{p.Title}\"");
                    for (int i = 0; i < p.Items.Count; i++) Emit($"    {(i == p.SelectedIndex ? '*' : ' ')}[{i}] {p.Items[i]}");
                    break;
                case Image { Handler: ImageHandler { PlatformView: { } v } h }:
                    Emit($"  image {n}{v.Width}x{v.Height} bitmap {v.Bitmap?.Width}x{v.Bitmap?.Height} ({h.Frames} quadros)"); break;
                case ItemsView list:
                    var rows = Rows(list);
                    Emit($"  list {n}({(list as SelectableItemsView)?.SelectionMode}, {rows.Count(r => !r.Header)} linhas)");
                    int row = 0;
                    foreach (var (header, item, text) in rows)
                        Emit(header ? $"    # {text}" : $"    {(IsSelected(list, item) ? '*' : ' ')}[{row++}] {text}");
                    break;
            }
        }
    }

    private static bool IsSelected(ItemsView list, object? item) => list is SelectableItemsView s && item != null
        && (s.SelectionMode == SelectionMode.Multiple ? s.SelectedItems.Contains(item) : Equals(s.SelectedItem, item));

    // Linhas de uma CollectionView (grupos achatados) com o texto que os templates mostram.
    private static List<(bool Header, object? Item, string Text)> Rows(ItemsView list)
    {
        var grouped = list as GroupableItemsView is { IsGrouped: true } g ? g : null;
        var rows = new List<(bool, object?, string)>();
        foreach (var x in list.ItemsSource ?? Array.Empty<object>())
        {
            if (grouped != null && x is IEnumerable group and not string)
            {
                if (grouped.GroupHeaderTemplate != null) rows.Add((true, x, Render(grouped.GroupHeaderTemplate, x, list)));
                foreach (var item in group) rows.Add((false, item, Render(list.ItemTemplate, item, list)));
            }
            else rows.Add((false, x, Render(list.ItemTemplate, x, list)));
        }
        return rows;
    }

    // Instancia o template com o item como BindingContext e junta os textos dos Labels visíveis.
    private static string Render(DataTemplate? template, object? item, BindableObject container)
    {
        try
        {
            if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, container);
            if (template == null) return item?.ToString() ?? "";
            if (template.CreateContent() is not Element view) return "";
            view.BindingContext = item;
            return string.Join(" | ", Tree(view, true).OfType<Label>().Select(TextOf));
        }
        catch (Exception ex) { return $"[erro no template: {ex.Message}]"; }
    }

    private static string TextOf(Label l) => (l.FormattedText?.ToString() ?? l.Text ?? "").Replace("\n", "\\n");

    // A árvore de views: Content (páginas, ScrollView, Border, Frame, ContentView) e filhos de layouts.
    public static IEnumerable<Element> Tree(Element e, bool visibleOnly)
    {
        if (visibleOnly && e is VisualElement { IsVisible: false }) yield break;
        yield return e;
        IEnumerable children = e switch { Layout l => l.Children, IContentView cv => new[] { cv.Content }, _ => Array.Empty<object>() };
        foreach (var child in children.OfType<Element>())
            foreach (var x in Tree(child, visibleOnly)) yield return x;
    }

    // x:Name das views: os campos que o XAML gera na classe da página.
    public static Dictionary<object, string> Names(Page page)
    {
        var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        for (var t = page.GetType(); t != null && t.Assembly != typeof(Page).Assembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (f.GetValue(page) is Element el) names.TryAdd(el, f.Name);
        return names;
    }

    private static T Find<T>(Page page, string name) where T : Element
    {
        var names = Names(page);
        return Tree(page, false).OfType<T>().FirstOrDefault(e => names.GetValueOrDefault(e) == name || e.StyleId == name || e.AutomationId == name)
            ?? throw new ArgumentException($"não há {typeof(T).Name} '{name}' em {page.GetType().Name}");
    }

    public void Emit(string line)
    {
        lock (_lines) { _lines.Add(line); _out.WriteLine(line); _out.Flush(); }
    }

    // Dá um tempo para o app assentar (rede, continuações) e esvazia a fila da UI.
    public void Settle()
    {
        Thread.Sleep(SettleMs);
        Ui.Invoke(() => { });
    }

    // Espera até a condição (avaliada na thread de UI) valer, ou o tempo acabar.
    public bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        for (var end = Environment.TickCount64 + ms; !Ui.Invoke(condition); Thread.Sleep(20))
            if (Environment.TickCount64 > end) return false;
        return true;
    }

    private static (string, string) Split(string s) => s.IndexOf(' ') is var i and >= 0 ? (s[..i], s[(i + 1)..]) : (s, "");
}
