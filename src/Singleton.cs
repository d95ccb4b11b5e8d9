using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
    public static T Instance;

    protected void OnAwake(T inst) {
        if (Singleton<T>.Instance != null) {
            DestroyImmediate(inst.gameObject);
            return;
        }

        Singleton<T>.Instance = inst;
        DontDestroyOnLoad(gameObject);
    }
}
