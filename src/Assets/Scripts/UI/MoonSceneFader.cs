using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

// Одноразовый экран перехода: темнеет и меняет сцену. Объект живёт через загрузку.
public class MoonSceneFader : MonoBehaviour
{
    private static MoonSceneFader active;

    private float alpha;

    public static bool IsFading => active != null;

    // Лишние запросы во время перехода игнорируются - иначе две корутины начнут грузить сцену вдвоём.
    public static void FadeAndLoad(string sceneName, float duration)
    {
        if (active != null || string.IsNullOrEmpty(sceneName)) return;
        var go = new GameObject("Scene fader");
        DontDestroyOnLoad(go);
        active = go.AddComponent<MoonSceneFader>();
        active.StartCoroutine(active.Run(sceneName, duration));
    }

    private IEnumerator Run(string sceneName, float duration)
    {
        // Темнеем по времени без учёта паузы: иначе игрок, остановивший игру, навсегда завис бы за чёрным экраном.
        for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
        {
            alpha = Mathf.SmoothStep(0f, 1f, t / duration);
            yield return null;
        }

        alpha = 1f;
        // Новая сцена должна стартовать в живом мире; затемнённая пауза из intro-сцены не переносится.
        Time.timeScale = 1f;

        var op = SceneManager.LoadSceneAsync(sceneName);
        while (op != null && !op.isDone) yield return null;

        // Два кадра нужны, чтобы сцена успела отрисоваться под затемнением до снятия экрана.
        yield return null;
        yield return null;

        Destroy(gameObject);
    }

    // IMGUI рисуется после всех камер: над игрой и над Screen Space Canvas-ами.
    private void OnGUI()
    {
        if (alpha <= 0f) return;
        GUI.depth = -1000;
        GUI.color = new Color(0f, 0f, 0f, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    private void OnDestroy()
    {
        if (active == this) active = null;
    }
}
