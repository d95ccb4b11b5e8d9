/*
 * Fills a title field and a description field with the given strings when Setup is called.
 */
using UnityEngine;
using TMPro;

public class UIPatchNotesContainer : MonoBehaviour {
    public TextMeshProUGUI Text_Title;
    public TextMeshProUGUI Text_Description;

    public void Setup(string titleText, string descriptionText) {
        Text_Title.text = titleText;
        Text_Description.text = descriptionText;
    }
}
