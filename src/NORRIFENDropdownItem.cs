/*
 * One row of the dropdown: Setup copies a definition's text and image flag into the row and stores
 * its index, which Clicked reports back to the owning dropdown's SetSelected.
 */
using UnityEngine;
using TMPro;

public class NORRIFENDropdownItem : MonoBehaviour {
    public GameObject Obj_Selected;
    public GameObject Obj_Image;
    public TextMeshProUGUI Text_Item;

    NORRIFENDropdown controller;
    NORRIFENDropdown.NORRIFENDropdownItemDef item;
    int index;

    public void Setup(NORRIFENDropdown.NORRIFENDropdownItemDef itemDef, int indx, bool selected, NORRIFENDropdown con) {
        index = indx;
        item = itemDef;
        controller = con;
        Text_Item.text = item.Text;
        Obj_Selected.SetActive(selected);
        Obj_Image.SetActive(item.ShowImage);
    }

    public void Clicked() {
        controller.SetSelected(index);
    }
}
