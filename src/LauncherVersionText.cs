using UnityEngine;
using TMPro;

public class LauncherVersionText : MonoBehaviour
{
    public TextMeshProUGUI Text_VersionText;

    // Start is called before the first frame update
    void Start()
    {
        Text_VersionText.text = $"V{LauncherGameScreen.LauncherVersion}";
    }
}
