/*
 * Runs a desktop game launcher screen. It reads the build list from a DynamoDB table, keeps only
 * the versions of the chosen branch, and drives the install, update, uninstall and play buttons
 * from a GameState worked out from the local builds folder and the running processes. Downloads
 * run on a background thread that streams the archive to a .zip, extracts it, and then posts UI
 * work back through mainThreadQueue, which Update drains every frame. Both threads share
 * downloadInProgress: the worker updates its counters, Update draws them, and setting it to null
 * signals a cancel. After the first load, a coroutine works out the state again every five seconds
 * and reloads the table on every sixtieth pass.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.IO.Compression;

using System;
using System.Diagnostics;

using Amazon;
using Amazon.Runtime;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;

using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Button = UnityEngine.UI.Button;

using Debug = UnityEngine.Debug;
using System.Collections;
using UnityEngine.Networking;

public class LauncherGameScreen : MonoBehaviour
{
    public const  string TableName = "Production_BuildList";
    /// <summary>
    /// The order matches the branch dropdown index: 0 is the main branch and 1 is the test branch,
    /// as Start and fallbackNewsURL use it.
    /// </summary>
    public static readonly string[] Branches = new string[] { "Mainline", "Public Test Realm" };

    /// <summary>
    /// LauncherVersionText shows this number. Each build record carries its own LauncherVersion,
    /// which Internal_DownloadBuild uses to pick the extraction layout.
    /// </summary>
    public const int LauncherVersion = 2;

    /// <summary>
    /// LoadFromDynamo fills this list and sorts it by VersionInt, highest first, so the state
    /// check, the news image and the latest-version label all treat index 0 as the newest build.
    /// </summary>
    public List<GameVersion> KnownVersions = new List<GameVersion>();
    private HttpClient httpClient = new HttpClient();
    private static string PersistentDataPath;
    private static string BuildFolderPath;

    /// <summary>
    /// Holds work posted from the download thread and from popup callbacks, so that Update runs it
    /// on Unity's main thread, the only thread allowed to touch Unity objects.
    /// </summary>
    private ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();

    [Header("Installation Progress")]
    public UnityEngine.UI.Image ProgressFill;
    public TextMeshProUGUI RemainingDownloadsText;
    public GameObject ConfirmCancelUpdate;
    public GameObject ConfirmCancelDownload;

    [Header("Buttons")]
    public Button PlayButton;
    public Button UpdateButton;
    public Button InstallButton;
    public Button UninstallButton;
    public Button PatchNotesButton;
    public TextMeshProUGUI InstallButtonText;
    public TextMeshProUGUI UpdateButtonText;
    public TextMeshProUGUI PlayingButtonText;

    [Header("Reference Objects")]
    public UIPatchNotesContainer TextObjectPrefab;
    public Transform Transform_PathNotesContent;
    public Transform DownloadProgressRoot;
    public Image WhatsNewImage;
    public NORRIFENDropdown Dropdown_Branch;
    public TextMeshProUGUI Text_LatestVersion;

    // Network Info
    private AmazonDynamoDBClient dynamoClient;
    /// <summary>
    /// Gives the news image address used when no versions are loaded. Command-line arguments can
    /// override either entry; index 0 is for the main branch and index 1 for the test branch.
    /// </summary>
    private readonly string[] fallbackNewsURL = new string[]
    {
        NORRIFEN.Util.CommandLineArgs.GetArg("-newsURI", "https://cdn.example/Launcher/WhatsNewImages/DWWA_Production_Placeholder.png"),
        NORRIFEN.Util.CommandLineArgs.GetArg("-ptrNewsURI", "https://cdn.example/Launcher/WhatsNewImages/DWWA_PTR_Placeholder.png")
    };

    /// <summary>
    /// Non-null only while a download runs. The worker checks it after each chunk it writes, so
    /// clearing it from the main thread stops the download.
    /// </summary>
    private DownloadInProgress downloadInProgress = null;
    private Thread downloadThread = null;


    /// <summary>
    /// The download thread also reads this value, to decide whether older build folders are deleted
    /// after an update.
    /// </summary>
    private GameState CurrentGameState = GameState.NotDownloaded;

    private Coroutine internalUpdateRoutine;
    /// <summary>
    /// Stored in PlayerPrefs across runs. It decides which records LoadFromDynamo keeps.
    /// </summary>
    private bool isPTRBranch = false;

    private void Start()
    {
        Application.targetFrameRate = 60;
        // Displays 1920 pixels wide or narrower get a 1280x720 window; wider displays get
        // 1920x1080. Both are windowed.
        if (Display.main.systemWidth <= 1920)
            Screen.SetResolution(1280, 720, false);
        else
            Screen.SetResolution(1920, 1080, false);

        this.dynamoClient = new AmazonDynamoDBClient(
            new BasicAWSCredentials(
                "YOUR_AWS_ACCESS_KEY_ID",
                "YOUR_AWS_SECRET_ACCESS_KEY"
            ),
            RegionEndpoint.EUWest2
        );

        PersistentDataPath = Application.persistentDataPath;
        // The trailing slash lets version names be appended directly, as UpdateGameState and
        // RemoveAllBuilds do.
        BuildFolderPath = PersistentDataPath + "/Builds/";

        // Ensure the builds directory exists
        if (!Directory.Exists(BuildFolderPath))
            Directory.CreateDirectory(BuildFolderPath);

        Debug.Log("Build Path: " + BuildFolderPath);

        // Stored as 0 or 1. Any non-zero value counts as the test branch, which is dropdown index
        // 1.
        isPTRBranch = PlayerPrefs.GetInt("isPTRBranch", 0) != 0;
        this.Dropdown_Branch.Setup( isPTRBranch ? 1 : 0);

        // The first load also starts the five-second polling coroutine.
        this.LoadFromDynamo();
    }

    private void Update()
    {
        // Drains everything queued so far. An action that throws is logged, and the remaining
        // actions still run in the same frame.
        while (mainThreadQueue.TryDequeue(out var action))
            try
            {
                action?.Invoke();
            }
            catch (Exception err)
            {
                Debug.LogError("[ERROR]: Failed to process action on main thread. " + err.Message + "\n" + err.StackTrace);
            }

        // Runs every frame, so the progress bar follows the worker's counters without the worker
        // calling Unity APIs.
        UpdateDownloadProgressVisuals();
    }

    private void OnDestroy()
    {
        // Clearing this first makes a still-running copy loop see a cancel. The thread is then
        // aborted and given up to 100 ms to end.
        this.downloadInProgress = null;
        if (this.downloadThread != null)
        {
            this.downloadThread.Abort();
            if (!this.downloadThread.Join(100))
                Debug.LogError("[ERROR]: Failed to stop downlaod thread");

            this.downloadThread = null;
        }
    }


    //* Dynamo Functions

    public void LoadFromDynamo()
    {
        Stopwatch watch = Stopwatch.StartNew();

        // The scan projects only the six listed attributes of each item.
        var scanResponse = this.dynamoClient.Scan(TableName, new List<string>() {
            GameVersion.DynamoKeys.Version, // Key for Download Version
            GameVersion.DynamoKeys.PatchNotes,
            GameVersion.DynamoKeys.WhatsNew,
            GameVersion.DynamoKeys.DownloadPath,
            GameVersion.DynamoKeys.MacDownloadPath,
            GameVersion.DynamoKeys.LauncherVersion
        });

        // The list is rebuilt from scratch, so versions removed from the table disappear on the
        // next reload.
        KnownVersions.Clear();

        foreach (var item in scanResponse.Items)
        {
            string versionString = item[GameVersion.DynamoKeys.Version].S;
            string[] numbers = versionString.Split('.', StringSplitOptions.None);
            // Packs "major.minor.patch" into one int for sorting. For example, "1.2.3" gives 3 +
            // 200 + 10000 = 10203 and "1.10.0" gives 11000, so the order holds while minor and
            // patch stay below 100.
            int versionInt = int.Parse(numbers[2]) + (100 * int.Parse(numbers[1])) + (10000 * int.Parse(numbers[0]));

            // The branch is decided only by the "PTR" suffix. The main branch drops suffixed
            // versions, and the test branch keeps only those.
            if (!this.isPTRBranch && versionString.EndsWith("PTR"))
                continue;

            if (this.isPTRBranch && !versionString.EndsWith("PTR"))
                continue;


            // Indexing a required attribute that is absent throws from the dictionary. An absent
            // Mac path becomes "", and an absent or non-numeric LauncherVersion becomes 1.
            KnownVersions.Add(new GameVersion()
            {
                VersionInt = versionInt,
                Version = versionString,
                PatchNotes = item[GameVersion.DynamoKeys.PatchNotes].S,
                WhatsNew = item[GameVersion.DynamoKeys.WhatsNew].S,
                DownloadPath = item[GameVersion.DynamoKeys.DownloadPath].S,
                MacDownloadPath = item.TryGetValue(GameVersion.DynamoKeys.MacDownloadPath, out var val) ? val.S : "",
                LauncherVersion = item.TryGetValue(GameVersion.DynamoKeys.LauncherVersion, out val) && int.TryParse(val.N, out int lVer) ? lVer : 1,
                IsPTR = versionString.EndsWith("PTR"),
            });
        }

        // Sorting highest first is what makes KnownVersions[0] the latest build everywhere else.
        this.KnownVersions = KnownVersions.OrderByDescending(x => x.VersionInt).ToList();

        // Records with an empty Mac download path are dropped here. Such records still count
        // toward nothing, including the latest label.
        this.KnownVersions = this.KnownVersions.Where(x => !string.IsNullOrEmpty(x.MacDownloadPath)).ToList();

        Debug.Log(string.Format("Load From Dynamo: {0}ms", watch.ElapsedMilliseconds));

        // Update Objects that would need updating
        UpdateGameState();
        UpdatePatchNotes();
        UpdateNews();
        Text_LatestVersion.text = "Latest: " + (KnownVersions.Count == 0 ? "None Available" : KnownVersions[0].Version);

        // The stored handle keeps reloads, including the ones the coroutine triggers itself, from
        // starting a second polling loop.
        if (this.internalUpdateRoutine == null)
            this.internalUpdateRoutine = StartCoroutine(this.InternalSlowUpdate());
    }

    public void UpdateGameState()
    {
        // Each check below returns, so the order sets priority: no versions, then a running game,
        // then an active download, then the latest build present, then any build present, and
        // otherwise nothing installed.
        if (KnownVersions.Count == 0)
        {
            SetGameState(GameState.NoAvaliable);
            return;
        }

        // Any top-level directory in the builds folder counts as an installed build, whatever its
        // version.
        bool hasAnyBuild = Directory.GetDirectories(BuildFolderPath, "*", SearchOption.TopDirectoryOnly).Length != 0;
        bool isLatestBuildAvailable = Directory.Exists(BuildFolderPath + KnownVersions[0].Version);

        // Finding a process under either of two game names means Playing. This outranks the
        // download and install checks.
        if (Process.GetProcessesByName("DoctorWho-WorldsApart").Length != 0 || Process.GetProcessesByName("DWWA - client").Length != 0)
        {
            SetGameState(GameState.Playing);
            return;
        }

        // hasAnyBuild only picks the label here. With a folder already present the download is
        // shown as an update, and otherwise as an install.
        if (downloadInProgress != null && downloadThread != null)
        {
            if (hasAnyBuild)
                SetGameState(GameState.Updating);
            else
                SetGameState(GameState.Installing);
            return;
        }

        if (isLatestBuildAvailable)
        {
            SetGameState(GameState.Installed);
            return;
        }

        if (hasAnyBuild)
        {
            SetGameState(GameState.NeedsUpdate);
            return;
        }

        SetGameState(GameState.NotDownloaded);
    }

    public void SetGameState(GameState newState)
    {
        this.CurrentGameState = newState;
        Debug.Log(string.Format("[INFO]: Set State To: {0}", newState));

        // Each state shows its own set of buttons. The branch dropdown is locked while playing,
        // installing or updating, so the branch and KnownVersions cannot change under a running
        // download or game.
        switch (CurrentGameState)
        {
            case GameState.NotDownloaded:
                this.InstallButton.gameObject.SetActive(true);
                this.PlayButton.gameObject.SetActive(false);
                this.UninstallButton.gameObject.SetActive(false);
                this.UpdateButton.gameObject.SetActive(false);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.InstallButton.interactable = true;
                this.InstallButtonText.text = "Install";

                Dropdown_Branch.SetInteractable(true);

                break;

            case GameState.Installed:
                this.InstallButton.gameObject.SetActive(false);
                this.PlayButton.gameObject.SetActive(true);
                this.UninstallButton.gameObject.SetActive(true);
                this.UpdateButton.gameObject.SetActive(false);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.PlayButton.interactable = true;
                this.PlayingButtonText.text = "Play";

                Dropdown_Branch.SetInteractable(true);

                break;

            case GameState.NeedsUpdate:
                this.InstallButton.gameObject.SetActive(false);
                this.PlayButton.gameObject.SetActive(false);
                this.UninstallButton.gameObject.SetActive(true);
                this.UpdateButton.gameObject.SetActive(true);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.UpdateButton.interactable = true;
                this.UpdateButtonText.text = "Update";

                Dropdown_Branch.SetInteractable(true);

                break;

            case GameState.Playing:
                this.InstallButton.gameObject.SetActive(false);
                this.PlayButton.gameObject.SetActive(true);
                this.UninstallButton.gameObject.SetActive(false);
                this.UpdateButton.gameObject.SetActive(false);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.PlayButton.interactable = false;
                this.PlayingButtonText.text = "Playing...";

                Dropdown_Branch.SetInteractable(false);

                break;

            case GameState.Installing:
                this.InstallButton.gameObject.SetActive(true);
                this.PlayButton.gameObject.SetActive(false);
                this.UninstallButton.gameObject.SetActive(false);
                this.UpdateButton.gameObject.SetActive(false);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.InstallButton.interactable = false;
                this.InstallButtonText.text = "Installing...";

                Dropdown_Branch.SetInteractable(false);
                break;

            case GameState.Updating:
                this.InstallButton.gameObject.SetActive(false);
                this.PlayButton.gameObject.SetActive(false);
                this.UninstallButton.gameObject.SetActive(false);
                this.UpdateButton.gameObject.SetActive(true);
                this.PatchNotesButton.gameObject.SetActive(true);

                this.UpdateButton.interactable = false;
                this.UpdateButtonText.text = "Updating...";

                Dropdown_Branch.SetInteractable(false);
                break;

            // With no versions the patch notes button is hidden as well, and only the branch
            // dropdown stays usable, so the user can switch to the other branch.
            case GameState.NoAvaliable:
                this.InstallButton.gameObject.SetActive(false);
                this.PlayButton.gameObject.SetActive(false);
                this.UninstallButton.gameObject.SetActive(false);
                this.UpdateButton.gameObject.SetActive(false);
                this.PatchNotesButton.gameObject.SetActive(false);

                Dropdown_Branch.SetInteractable(true);
                break;
        }
    }




    //* Install Functions
    public void DownloadBuild(GameVersion build)
    {
        Debug.Log("Downloading Files...");

        // Only one download may run at a time. Either field being set is enough to refuse, and
        // nothing is queued.
        if (this.downloadInProgress != null || this.downloadThread != null)
        {
            Debug.LogError("Client Already Busy, Please allow the current download to finish or cancel it first.");
            return;
        }

        // A background thread does not keep the process alive when the application quits.
        this.downloadThread = new Thread(() => Internal_DownloadBuild(build))
        {
            IsBackground = true,
        };

        this.downloadThread.Start();
    }


    private async void Internal_DownloadBuild(GameVersion build)
    {
        // A second guard for calls that pass the check in DownloadBuild. The shared object created
        // next marks the download as started.
        if (this.downloadInProgress != null)
        {
            Debug.LogError("Client Already Busy, Please allow the current download to finish or cancel it first.");
            return;
        }

        // This TotalSize is only a starting value. It is replaced by the Content-Length header
        // when that header parses.
        this.downloadInProgress = new DownloadInProgress()
        {
            Name = "Build #" + build.Version,
            TotalDownloaded = 0,
            TotalSize = 734003200
        };

        // The archive is written beside the build folder, under the same name plus ".zip".
        string buildFolderPath = build.GetFullFolderPath(BuildFolderPath);
        string buildZipPath = buildFolderPath + ".zip";

        // If build is downloaded already, early out
        if (Directory.Exists(buildFolderPath))
        {
            Debug.LogError("Build already downloaded and located at: " + buildFolderPath);
            return;
        }

        // Create Base So that we guarantee its existance
        DirectoryInfo baseDirectory = new FileInfo(buildFolderPath).Directory;
        // The folder's parent is created up front so that File.OpenWrite and the later extraction
        // have a directory to write into.
        Directory.CreateDirectory(baseDirectory.FullName);

        // Delete Zip Folder if it happens to already be there
        if (File.Exists(buildZipPath))
            File.Delete(buildZipPath);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk in chunks instead of being buffered in memory.
            var response = await httpClient.GetAsync(build.MacDownloadPath, HttpCompletionOption.ResponseHeadersRead);
            // Any status other than 200 clears both shared fields, so the guards allow a new
            // download.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Debug.Log(string.Format("Failed to download build: {0}", response.StatusCode));
                this.downloadInProgress = null;
                this.downloadThread = null;
                return;
            }

            try
            {
                // If the header is absent or does not parse, the starting TotalSize stays in
                // place, and the progress bar measures against that value.
                this.downloadInProgress.TotalSize = ulong.Parse(
                    response.Content.Headers
                    .First(h => h.Key.Equals("Content-Length"))
                    .Value
                    .First());
            }
            catch (Exception)
            {
                Debug.Log("Could not find the build size for the download, but download is happening");
            }

            using (Stream fileStream = await response.Content.ReadAsStreamAsync())
            using (Stream zipStream = File.OpenWrite(buildZipPath))
            {
                byte[] buffer = new byte[1024 * 1024]; // 1 MB buffer
                int bytesRead;
                var timer = System.DateTime.UtcNow;

                // Copies the body in 1 MB chunks until Read returns 0 at the end of the stream.
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    zipStream.Write(buffer, 0, bytesRead);

                    // The cancel check comes after each write. The partial archive is closed
                    // before it is deleted, because an open file could not be removed.
                    if (this.downloadInProgress == null) // Cancelled
                    {
                        zipStream.Close();
                        File.Delete(buildZipPath);
                        Debug.Log("Download Cancelled");
                        return;
                    }

                    this.downloadInProgress.TotalDownloaded += (ulong)bytesRead;
                    // Speed is the average in MB per second since the copy began. For example, 20
                    // MB after 4 seconds gives 5.
                    this.downloadInProgress.DownloadSpeed = (this.downloadInProgress.TotalDownloaded / 1024f / 1024f) / (float)(System.DateTime.UtcNow - timer).TotalSeconds;
                }
            }
        }
        catch (Exception download_error)
        {
            Debug.LogError("[ERROR]: Failed to download build: " + download_error.Message + "\n" + download_error.StackTrace);
            this.downloadInProgress = null;
            this.downloadThread = null;
            return;
        }

        Debug.Log("Download Complete");

        // CurrentGameState is read here from the worker thread. An update started through
        // UpdateBuild is already in Updating, so every older build directory is removed before the
        // new one is extracted.
        if (this.CurrentGameState == GameState.Updating)
        {
            // If updating, remove all other folders.
            foreach (var dirName in Directory.GetDirectories(BuildFolderPath, "*", SearchOption.TopDirectoryOnly))
            {
                Debug.Log("Deleting " + dirName);
                Directory.Delete(dirName, true);
            }
        }

        // Used as the extraction target by the layout-1 case and in the error message.
        var extractFolderPath = new DirectoryInfo(buildFolderPath).Parent.FullName;

        try
        {
            // In layout 1 the archive holds a top-level folder, which is extracted beside the
            // target and then renamed to the build folder. In layout 2 the contents go straight
            // into the build folder. Any other value extracts nothing but still deletes the
            // archive.
            switch (build.LauncherVersion)
            {
                case 1:
                    ZipFile.ExtractToDirectory(buildZipPath, extractFolderPath);
                    Directory.Move(Directory.GetDirectories(extractFolderPath)[0], buildFolderPath);
                    break;

                case 2:
                    ZipFile.ExtractToDirectory(buildZipPath, buildFolderPath);
                    break;
            }

            File.Delete(buildZipPath);
        }
        catch (Exception unpack_error)
        {
            Debug.LogError("Failled to unpack archive: " + buildZipPath + " -> " + extractFolderPath + " \n" + unpack_error.Message + "\n" + unpack_error.StackTrace);
            this.downloadInProgress = null;
            this.downloadThread = null;
            return;
        }

        // Both fields are cleared before the UI work is posted, so Update hides the progress bar
        // and the busy guards allow the next download.
        this.downloadInProgress = null;
        this.downloadThread = null;

        // Popups are Unity UI, so they are queued for the main thread instead of being opened from
        // the worker.
        mainThreadQueue.Enqueue(() =>
        {
            Popup_Confirmation.Instance.Setup("Set Game Executable", "We need to set the game as executable. For this, There will be a popup from osascript (AppleScript) for authentication. Do you wish to proceed?", (agreed) =>
            {
                if (!agreed)
                    return;

                // A failure to mark the app executable posts a second popup, again through the
                // queue.
                if (!MacOS.MakeApplicationExecutable(build.GetFullBuildPath(BuildFolderPath)))
                    mainThreadQueue.Enqueue(() =>
                    {
                        Popup_Confirmation.Instance.Setup("Failed Executable", "The process failed for marking the game as executable. Please uninstall and retry the download. If this problem persists, please contact support via discord", () => { });
                    });
            });
        });

        // Queued after the popup, so it runs in the same drain and the buttons switch to
        // Installed.
        mainThreadQueue.Enqueue(() =>
        {
            Debug.Log("Updating Visuals");
            this.DownloadProgressRoot.gameObject.SetActive(false);
            SetGameState(GameState.Installed);
        });

        return;
    }

    public void CancelDownload()
    {
        Debug.Log("Cancelling Download...");

        // The worker notices this on its next chunk, then deletes the partial archive and returns.
        this.downloadInProgress = null; // This should stop the current download process

        if (this.downloadThread != null)
        {
            // Waits up to one second for the worker to finish. The handle is dropped whether or
            // not it did.
            if (this.downloadThread.Join(1000))
                Debug.Log("Stopped Download Thread");
            else
                Debug.LogError("Failed to stop download thread");
        
            this.downloadThread = null;
        }

        // The state is worked out again from the folders, because a cancelled install leaves no
        // build folder.
        UpdateGameState();
    }

    public void UpdateBuild()
    {
        // Setting Updating before the thread starts is what makes the worker delete older builds
        // once the download completes.
        SetGameState(GameState.Updating);
        DownloadBuild(GetLatestVersion());
    }



    //* Uninstall Functions
    public void RemoveAllBuilds()
    {
        // Removes only the versions in the current branch's KnownVersions, including any leftover
        // archive for each. Other folders in the builds folder are left alone.
        for (int i = 0; i < KnownVersions.Count; ++i)
        {
            // Remove old .zip files that could have been already be deleted but not were not for whatever reason.
            if (File.Exists(BuildFolderPath + KnownVersions[i].Version + ".zip"))
                File.Delete(BuildFolderPath + KnownVersions[i].Version + ".zip");

            if (Directory.Exists(BuildFolderPath + KnownVersions[i].Version))
                Directory.Delete(BuildFolderPath + KnownVersions[i].Version, true);
        }

        SetGameState(GameState.NotDownloaded);
    }



    //* Launcher Functions
    public void LaunchBuild(GameVersion build)
    {
        // If the build is not yet executable, the launch waits on a confirmation popup and happens
        // only if the user agrees and the permission change succeeds.
        Debug.Log("Launching...");

        if (!MacOS.IsApplicationExecutable(build.GetFullBuildPath()))
        {
            Popup_Confirmation.Instance.Setup("Set Game Executable", "We need to set the game as executable. For this, There will be a popup from osascript (AppleScript) for authentication. Do you wish to proceed?", (agreed) =>
            {
                if (!agreed)
                    return;

                if (!MacOS.MakeApplicationExecutable(build.GetFullBuildPath(BuildFolderPath)))
                {
                    mainThreadQueue.Enqueue(() =>
                    {
                        Popup_Confirmation.Instance.Setup("Failed Executable", "The process failed for marking the game as executable. Please uninstall and retry the download. If this problem persists, please contact support via discord", () => { });
                    });
                    return;
                }

                // Stuff To Launch Application
                Process.Start(build.GetFullBuildPath());
            });
        }
        else
        {
            // Stuff To Launch Application
            Process.Start(build.GetFullBuildPath());
        }

        // Playing is set straight away, even while the popup is still open. The five-second poll
        // later resets the state from the process list.
        SetGameState(GameState.Playing);
    }




    //* News Patch Notes
    public void UpdatePatchNotes()
    {
        // Destroy takes effect at the end of the frame, so the old entries are gone before the
        // next frame draws. One entry is made per version, newest first.
        foreach (Transform child in Transform_PathNotesContent)
            Destroy(child.gameObject);

        for (int i = 0; i < KnownVersions.Count; ++i)
            Instantiate(TextObjectPrefab, Transform_PathNotesContent).Setup(KnownVersions[i].Version, KnownVersions[i].PatchNotes);
    }

    public void UpdateNews()
    {
        // The fallback image follows the current branch. Otherwise the newest version's WhatsNew
        // address is used.
        string URI = KnownVersions.Count == 0 ? this.fallbackNewsURL[isPTRBranch ? 1 : 0] : KnownVersions[0].WhatsNew;

        // On a failed download the callback receives null, which clears the image.
        StartCoroutine(DownloadImage(URI, sprite =>{
            WhatsNewImage.sprite = sprite;
            WhatsNewImage.preserveAspect = true;
        }));
    }



    //* Manager functions
    IEnumerator DownloadImage(string URI, Action<Sprite> callback )
    {
        // Starts the request and resumes once it completes, on the main thread, since this runs as
        // a coroutine.
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(URI);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("[ERROR]: Failed to download immage '" + URI + "'. Reason: " + www.error);
            callback?.Invoke(null);
            yield break;
        }

        // Create sprite from downloaded texture
        Texture2D texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
        // The sprite covers the whole texture, pivots on its centre and uses 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100);
        callback?.Invoke(sprite);
    }



    //* UI Commands
    public void SetBranch(bool isPTR)
    {
        // The choice is saved before the reload, so the next launch opens on the same branch.
        this.isPTRBranch = isPTR;
        PlayerPrefs.SetInt("isPTRBranch", isPTRBranch ? 1 : 0);

        this.LoadFromDynamo();
    }

    public void LatestVersionDownload()
    {
        // Sets Installing first, so the buttons lock before the thread starts.
        SetGameState(GameState.Installing);
        DownloadBuild(GetLatestVersion());
    }

    public void DeleteGameFiles()
    {
        // Builds are deleted only after the user confirms in the popup.
        Popup_Confirmation.Instance.Setup("Uninstall", "Are you sure you wish to uninstall the game?", (accepted) =>
        {
            if (!accepted)
                return;

            RemoveAllBuilds();
        });
    }

    public void PlayGame()
    {
        LaunchBuild(GetLatestVersion());
    }

    public void CancelButton()
    {
        // Only Installing and Updating ask for confirmation. In every other state the button does
        // nothing.
        switch (CurrentGameState)
        {
            case GameState.Installing:
                {
                    Popup_Confirmation.Instance.Setup("Cancel", "Are you sure you wish to cancel installing?", (accepted) =>
                    {
                        if (!accepted)
                            return;

                        CancelDownload();
                    });
                    break;
                }

            case GameState.Updating:
                {
                    Popup_Confirmation.Instance.Setup("Cancel", "Are you sure you wish to cancel updating?", (accepted) =>
                    {
                        if (!accepted)
                            return;

                        CancelDownload();
                    });
                    break;
                }
        }
    }

    public void CloseButton()
    {
        // Stops any download, waiting up to one second, before quitting, so the worker is asked to
        // delete its partial archive.
        CancelDownload();
        Application.Quit();
    }




    //* Utility Functions
    public GameVersion GetLatestVersion()
    {
        // A linear scan for the largest VersionInt above 0. On ties the first one wins, and an
        // empty list, or one with no positive VersionInt, returns null.
        int latestIndex = -1;
        int max = 0;

        for (int i = 0; i < KnownVersions.Count; ++i)
        {
            int currentInt = KnownVersions[i].VersionInt;

            if (currentInt > max)
            {
                max = currentInt;
                latestIndex = i;
            }
        }

        if (latestIndex != -1) return KnownVersions[latestIndex];
        return null;
    }

    public bool CheckIfInstalled(GameVersion build)
    {
        // Checks for a fixed file name inside the version's folder under the builds folder.
        return File.Exists(Path.Combine(BuildFolderPath, build.Version + "/DoctorWho-WorldsApart.exe"));
    }




    //* Update Routines.
    private IEnumerator InternalSlowUpdate()
    {
        int checks = 0;
        while (true)
        {
            // Real-time seconds, so the five-second interval holds even if Time.timeScale changes.
            yield return new WaitForSecondsRealtime(5);
            this.UpdateGameState();

            // Every 60th pass, which is 60 × 5 = 300 seconds, reloads the table.
            if (++checks % 60 == 0)
            {
                // Update Dynamo once a while to see if theres any need for changes.
                this.LoadFromDynamo();
            }
        }
    }


    public void UpdateDownloadProgressVisuals()
    {
        // The bar is shown exactly while a download object exists.
        this.DownloadProgressRoot.gameObject.SetActive(this.downloadInProgress != null);

        if (this.downloadInProgress != null)
        {
            // For example, 52428800 bytes of 104857600 gives 0.5 for the fill.
            var percent = (float)this.downloadInProgress.TotalDownloaded / this.downloadInProgress.TotalSize;
            this.ProgressFill.fillAmount = percent;
            // Shows both values in MB with one decimal, so the example above reads "50.0 MB /
            // 100.0 MB".
            this.RemainingDownloadsText.text = string.Format("{0:.0} MB / {1:.0} MB", this.downloadInProgress.TotalDownloaded / 1024f / 1024f, this.downloadInProgress.TotalSize / 1024f / 1024f);
        }
    }




    /// <summary>
    /// Shared between the worker thread, which writes the counters, and Update, which reads them to
    /// draw the bar.
    /// </summary>
    private class DownloadInProgress
    {
        public string Name;
        public ulong TotalDownloaded, TotalSize;
        public float DownloadSpeed;
    }

    /// <summary>
    /// NoAvaliable is used when the current branch has no usable versions, and Playing when a game
    /// process is found. The other states come from the download fields and the builds folder.
    /// </summary>
    public enum GameState
    {
        NotDownloaded = 0,
        Installing = 1,
        Installed = 2,
        NeedsUpdate = 3,
        Updating = 4,
        Playing = 5,
        NoAvaliable = 6,
    }
}
