/*
 * Builds a dropdown at runtime: Setup spawns one row per definition under DropdownRoot, each row
 * calls SetSelected when clicked, and SetSelected refreshes the label and each row's highlight,
 * hides the list and passes the choice to the launcher screen.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class NORRIFENDropdown : MonoBehaviour {
    public List<NORRIFENDropdownItemDef> Items = new List<NORRIFENDropdownItemDef>();

    public NORRIFENDropdownItem Prefab_Item;
    public Transform DropdownRoot;
    public TextMeshProUGUI Text_SelectedItem;
    public Button Button_SelectedItem;
    bool interactable { get { return Button_SelectedItem.interactable; } }

    List<NORRIFENDropdownItem> spawnedItems = new List<NORRIFENDropdownItem>();
    int CurrentIndex;

    private void Start() {
        Setup();
    }

    public void Setup() {
        Setup(Items, 0);
    }
    public void Setup(int selectedIndex) {
        Setup(Items, selectedIndex);
    }
    /// <summary>
    /// Replaces both the list and the selection; a selectedIndex at or past the item count leaves
    /// the label text as it was and highlights no row.
    /// </summary>
    public void Setup(List<NORRIFENDropdownItemDef> items, int selectedIndex) {
        CurrentIndex = selectedIndex;
        Items = items;

        // Destroy takes effect at the end of the frame, so old rows linger briefly; spawnedItems
        // is cleared at once so only the new rows are tracked.
        foreach(Transform child in DropdownRoot) {
            Destroy(child.gameObject);
        }
        spawnedItems.Clear();

        for(int i = 0; i < Items.Count; i++) {
            NORRIFENDropdownItemDef itemDef = Items[i];
            NORRIFENDropdownItem newItem = Instantiate(Prefab_Item, DropdownRoot);
            newItem.Setup(itemDef, i, i == CurrentIndex, this);
            spawnedItems.Add(newItem);
        }

        if(CurrentIndex < Items.Count) {
            Text_SelectedItem.text = Items[CurrentIndex].Text;
        }
        HideDropdown();
    }

    bool isShowing;
    /// <summary>
    /// Acts as a toggle: calling it while the list is open closes it instead.
    /// </summary>
    public void ShowDropdown() {
        if (DropdownRoot.gameObject.activeSelf) {
            HideDropdown();
            return;
        }
        isShowing = true;
        DropdownRoot.gameObject.SetActive(true);
    }

    public void HideDropdown() {
        isShowing = false;
        DropdownRoot.gameObject.SetActive(false);
    }

    public void SetInteractable(bool enabled) {
        Button_SelectedItem.interactable = enabled;
    }

    private void Update() {
    }

    public void SetSelected(int indexSelected) {
        CurrentIndex = indexSelected;
        if (CurrentIndex < Items.Count) {
            Text_SelectedItem.text = Items[CurrentIndex].Text;
        }

        for(int i=0; i<spawnedItems.Count; i++) {
            // Rows are reused, not respawned, so spawnedItems[i] is paired with Items[i] by
            // position.
            spawnedItems[i].Setup(Items[i], i, i == CurrentIndex, this);
        }
        HideDropdown();

        // Index 0 is the default entry: choosing it gives SetBranch(false), while any other index,
        // such as 2, gives SetBranch(true).
        FindObjectOfType<LauncherGameScreen>().SetBranch(indexSelected != 0);
    }

    [System.Serializable]
    public class NORRIFENDropdownItemDef {
        public string Text;
        public bool ShowImage;
    }
}
