/*
 * Shows one modal popup with a title, description and up to two buttons, hiding it by fading and
 * disabling its CanvasGroup rather than deactivating the object. Each Setup overload fills the
 * text, stores its callback, picks the visible buttons and shows the popup. The button handlers
 * invoke the stored callbacks and then call Hide, which clears both.
 */
using System;
using TMPro;
using UnityEngine;

public class Popup_Confirmation : Singleton<Popup_Confirmation> {
    public TextMeshProUGUI Text_Title;
    public TextMeshProUGUI Text_Description;

    public GameObject ButtonObj_Confirm;
    public GameObject ButtonObj_Cancel;

    public CanvasGroup group;

    /// <summary>
    /// Receives true on accept and false on cancel.
    /// </summary>
    Action<bool> callback;

    /// <summary>
    /// Takes no argument and runs only on accept, never on cancel.
    /// </summary>
    Action dismissCallback;

    /// <summary>
    /// Hide runs on wake, so the popup starts invisible and lets clicks pass through to the UI
    /// behind it.
    /// </summary>
    private void Awake() {
        OnAwake(this);
        
        Hide();
    }

    public void Setup(string title, string description, Action<bool> cb) {
        Text_Title.text = title;
        Text_Description.text = description;
        callback = cb;
        
        ButtonObj_Confirm.SetActive(true);
        ButtonObj_Cancel.SetActive(true);

        Show();
    }
    
    public void Setup(string title, string description, Action cb) {
        Text_Title.text = title;
        Text_Description.text = description;
        dismissCallback = cb;
        
        ButtonObj_Confirm.SetActive(true);
        ButtonObj_Cancel.SetActive(false);

        Show();
    }
    /// <summary>
    /// Shows neither button, so this popup closes only when other code calls Hide.
    /// </summary>
    public void Setup(string title, string description) {
        Text_Title.text = title;
        Text_Description.text = description;
        callback = null;


        ButtonObj_Confirm.SetActive(false);
        ButtonObj_Cancel.SetActive(false);

        Show();
    }

    public void Show() {
        group.alpha = 1;
        group.interactable = true;
        group.blocksRaycasts = true;
    }

    public void Hide() {
        group.alpha = 0;
        group.interactable = false;
        group.blocksRaycasts = false;
        callback = null;
        dismissCallback = null;
    }

    public void OnAcceptPressed() {
        callback?.Invoke(true);
        dismissCallback?.Invoke();
        Hide();
    }

    /// <summary>
    /// Only the bool callback hears about a cancel; a stored dismissCallback is dropped by Hide
    /// without running.
    /// </summary>
    public void OnCancelPressed() {
        callback?.Invoke(false);
        Hide();
    }
}
