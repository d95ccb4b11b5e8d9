/*
 * Public handlers, each passing one fixed web address to Process.Start; they share no state and
 * can be called in any order.
 */
using System.Diagnostics;
using UnityEngine;

public class LauncherNavigationBar : MonoBehaviour
{
    public void OnStorePressed()
    {
        Process.Start("https://game.example/shop/");
    }

    public void OnGamesPressed()
    {
        Process.Start("http://wiki.game.example/");
    }

    public void OnRealityPressed()
    {
        Process.Start("https://studio.example/");
    }
}
