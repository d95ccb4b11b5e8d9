/*
 * Subclasses call OnAwake; the first instance becomes Instance and survives scene loads, while
 * later ones are destroyed.
 */
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
    public static T Instance;

    protected void OnAwake(T inst) {
        if (Instance != null) {
            DestroyImmediate(inst.gameObject);
            return;
        }

        Instance = inst;
        DontDestroyOnLoad(gameObject);
    }
}
