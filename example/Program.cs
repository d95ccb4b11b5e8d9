// Does the Unity player's part, Unity not being here: builds the launcher scene from src/'s real classes as the
// scene would (fields set, buttons wired), then runs frames at Application.targetFrameRate until Application.Quit.
// Each line typed on standard input clicks the shown button of that name or label; then the screen is printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Program
{
    public static GameObject Root;

    public static void Main()
    {
        // Input lines arrive on a background thread, so the frame loop never blocks on
        // Console.ReadLine; TryTake below takes at most one line per frame.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Add(line.Trim());
            // Marks the end of input, so once the queue is empty IsCompleted turns true and the
            // loop calls Application.Quit.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        BuildScene();
        while (Application.isPlaying)
        {
            // This frame runs before the click is looked at, so pending Start calls and due
            // coroutines have already run.
            Player.RunFrame();
            if (lines.TryTake(out string line))
            {
                // An empty line clicks nothing and only prints the screen again.
                if (line != "" && !Click(line))
                    Console.WriteLine($"No shown button '{line}'");
                // A second frame lets the click's effects settle before printing: new behaviours
                // get Start, and objects passed to Destroy are removed at the end of this frame.
                Player.RunFrame();
                Console.Write(ScreenText());
            }
            else if (lines.IsCompleted)
                Application.Quit();
            // A targetFrameRate of zero or less, such as the default -1, counts as 60: 1000 / 60
            // sleeps 16 ms, while 30 would sleep 33 ms.
            Thread.Sleep(1000 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60));
        }
        // The player's process ends here, whatever its download is doing.
        Environment.Exit(0);
    }

    /// <summary> The launcher scene. Its root stays inactive while the fields are set, so Awake comes after, as in Unity. </summary>
    public static GameObject BuildScene()
    {
        // The root stays inactive while it is built, so AddComponent and SetParent, which awaken
        // only objects active in the hierarchy, call no Awake until SetActive(true) at the end.
        Root = new GameObject("Launcher");
        Root.SetActive(false);
        Transform root = Root.transform, prefabs = Make("Prefabs", root).transform;
        // Prefabs stays inactive even after the root is activated, so its behaviours never get
        // Awake, Start or Update and Shown never lists them; Instantiate copies each object's own
        // active flag, so a copy of Item parented elsewhere is active.
        prefabs.gameObject.SetActive(false);

        // The branch dropdown, made before the screen so that its own Start comes first.
        var item = Make("Item", prefabs).AddComponent<NORRIFENDropdownItem>();
        item.Text_Item = Text("Text", item.transform);
        item.Obj_Selected = Text("Selected", item.transform, "(selected)").gameObject;
        item.Obj_Image = Make("Image", item.transform);
        // When the dropdown copies this item, Instantiate repoints this listener at the copy's
        // Clicked, so each copy reports itself.
        item.gameObject.AddComponent<Button>().onClick.AddListener(item.Clicked);
        var dropdown = Make("Dropdown", root).AddComponent<NORRIFENDropdown>();
        // One item definition per branch name, each carrying only its text.
        dropdown.Items = LauncherGameScreen.Branches.Select(b => new NORRIFENDropdown.NORRIFENDropdownItemDef { Text = b }).ToList();
        dropdown.Prefab_Item = item;
        // The out argument stores the button's Label text in Text_SelectedItem, so the dropdown
        // writes the chosen branch onto the button.
        dropdown.Button_SelectedItem = MakeButton("Branch", dropdown.transform, dropdown.ShowDropdown, out dropdown.Text_SelectedItem);
        dropdown.DropdownRoot = Make("DropdownRoot", dropdown.transform).transform;

        var screen = Make("GameScreen", root).AddComponent<LauncherGameScreen>();
        Transform s = screen.transform;
        screen.Dropdown_Branch = dropdown;
        screen.Text_LatestVersion = Text("LatestVersion", s);
        screen.WhatsNewImage = Make("WhatsNewImage", s).AddComponent<Image>();
        screen.InstallButton = MakeButton("Install", s, screen.LatestVersionDownload, out screen.InstallButtonText);
        screen.UpdateButton = MakeButton("Update", s, screen.UpdateBuild, out screen.UpdateButtonText);
        screen.PlayButton = MakeButton("Play", s, screen.PlayGame, out screen.PlayingButtonText);
        screen.UninstallButton = MakeButton("Uninstall", s, screen.DeleteGameFiles, out _);
        var notes = Make("PatchNotesPanel", s);
        // This lambda toggles the panel in place without any screen method; the panel starts
        // active.
        screen.PatchNotesButton = MakeButton("Patch Notes", s, () => notes.SetActive(!notes.activeSelf), out _);
        screen.Transform_PathNotesContent = notes.transform;
        screen.TextObjectPrefab = Make("PatchNote", prefabs).AddComponent<UIPatchNotesContainer>();
        screen.TextObjectPrefab.Text_Title = Text("Title", screen.TextObjectPrefab.transform);
        screen.TextObjectPrefab.Text_Description = Text("Description", screen.TextObjectPrefab.transform);
        screen.DownloadProgressRoot = Make("DownloadProgress", s).transform;
        screen.ProgressFill = Make("ProgressFill", screen.DownloadProgressRoot).AddComponent<Image>();
        screen.RemainingDownloadsText = Text("RemainingDownloads", screen.DownloadProgressRoot);
        // The button keeps the name CancelDownload but its label becomes Cancel, so typing either
        // name clicks it; when the popup's Cancel is shown as well, Click picks the popup's
        // button, because it comes later in scene order.
        MakeButton("CancelDownload", screen.DownloadProgressRoot, screen.CancelButton, out var cancel);
        cancel.text = "Cancel";
        screen.ConfirmCancelUpdate = Make("ConfirmCancelUpdate", s);
        screen.ConfirmCancelDownload = Make("ConfirmCancelDownload", s);
        MakeButton("Close", s, screen.CloseButton, out _);

        var navigation = Make("NavigationBar", root).AddComponent<LauncherNavigationBar>();
        MakeButton("Store", navigation.transform, navigation.OnStorePressed, out _);
        MakeButton("Games", navigation.transform, navigation.OnGamesPressed, out _);
        MakeButton("Reality", navigation.transform, navigation.OnRealityPressed, out _);
        var version = Make("LauncherVersion", root).AddComponent<LauncherVersionText>();
        version.Text_VersionText = Text("Label", version.transform);

        // Last, so that it lies over the rest.
        var popup = Make("Popup", root).AddComponent<Popup_Confirmation>();
        // Shown skips the popup and everything under it while this group's alpha is 0.
        popup.group = popup.gameObject.AddComponent<CanvasGroup>();
        popup.Text_Title = Text("Title", popup.transform);
        popup.Text_Description = Text("Description", popup.transform);
        popup.ButtonObj_Confirm = MakeButton("Confirm", popup.transform, popup.OnAcceptPressed, out _).gameObject;
        popup.ButtonObj_Cancel = MakeButton("Cancel", popup.transform, popup.OnCancelPressed, out _).gameObject;
        Make("SelfUpdater", root).AddComponent<SelfUpdater>();

        Root.SetActive(true);
        return Root;
    }

    /// <summary>
    /// The new object is active, but its parent stays inactive until BuildScene ends, so parenting
    /// awakens nothing yet.
    /// </summary>
    static GameObject Make(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// The label starts out equal to the object name and is the button's first child text, which
    /// Click and ScreenText read as its label.
    /// </summary>
    static Button MakeButton(string name, Transform parent, UnityAction onClick, out TextMeshProUGUI label)
    {
        var button = Make(name, parent).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        label = Text("Label", button.transform, name);
        return button;
    }

    /// <summary> Clicks the shown, interactable button of that object name or label, the one lying on top first. </summary>
    public static bool Click(string nameOrLabel)
    {
        // Shown yields objects in pre-order scene order, so LastOrDefault picks the match built
        // latest, the one lying on top. For example, "Update" matches UpdateButton by its object
        // name even after its label text changes.
        var button = Shown(Root.transform, 0).Select(g => g.go.GetComponent<Button>())
            .LastOrDefault(b => b != null && b.interactable && (b.gameObject.name == nameOrLabel || Texts(b.transform).FirstOrDefault() == nameOrLabel));
        if (button == null)
            return false;
        try
        {
            // An exception thrown by a listener is logged and the run goes on; the button still
            // counts as clicked.
            button.onClick.Invoke();
        }
        catch (Exception error)
        {
            Debug.LogError("[ERROR]: " + error);
        }
        return true;
    }

    /// <summary> The shown texts, buttons and images, one a line. </summary>
    public static string ScreenText()
    {
        var screen = new StringBuilder("---- screen ----\n");
        foreach (var (go, depth) in Shown(Root.transform, 0))
        {
            var button = go.GetComponent<Button>();
            var text = go.GetComponent<TextMeshProUGUI>();
            var image = go.GetComponent<Image>();
            // A button prints every active child text in brackets. A text prints alone only when
            // it is non-empty and its parent is not a button, since a button already shows it. An
            // image with a sprite shows the texture size. Otherwise a fillAmount under 1 shows a
            // percentage, so 0.456 gives (int)45.6 = "45% filled", and a full fill gives "no
            // image".
            string line = button != null ? $"[{string.Join(" ", Texts(go.transform))}]{(button.interactable ? "" : " (disabled)")}"
                : text != null && text.text != "" && go.transform.parent.gameObject.GetComponent<Button>() == null ? text.text
                : image == null ? null
                : image.sprite != null ? $"{go.name}: {image.sprite.texture.width}x{image.sprite.texture.height}"
                : $"{go.name}: {(image.fillAmount < 1 ? (int)(image.fillAmount * 100) + "% filled" : "no image")}";
            // Objects with none of these components print nothing, but their children are still
            // listed at their own depth.
            if (line != null)
                screen.Append(' ', 2 * depth).AppendLine(line);
        }
        return screen.AppendLine("----").ToString();
    }

    /// <summary>
    /// Only direct children that are active themselves are read, and empty texts are kept, so the
    /// first entry is the label even when it is blank.
    /// </summary>
    static IEnumerable<string> Texts(Transform button) =>
        button.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.gameObject.GetComponent<TextMeshProUGUI>()?.text).Where(t => t != null);

    /// <summary> Active objects in scene order, less those under a hidden CanvasGroup. </summary>
    static IEnumerable<(GameObject go, int depth)> Shown(Transform parent, int depth)
    {
        foreach (Transform child in parent)
        {
            // A hidden object is skipped along with its whole subtree. When there is no
            // CanvasGroup, ?.alpha gives null, null == 0 is false, and the object is shown.
            if (!child.gameObject.activeSelf || child.gameObject.GetComponent<CanvasGroup>()?.alpha == 0)
                continue;
            yield return (child.gameObject, depth);
            // The recursion yields each child before its descendants, one level deeper each time.
            foreach (var shown in Shown(child, depth + 1))
                yield return shown;
        }
    }
}
