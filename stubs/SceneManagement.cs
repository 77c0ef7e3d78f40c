// Stand-in for the Unity engine's scene management: there is one scene.
namespace UnityEngine.SceneManagement;

public record struct Scene(string name);

public enum LoadSceneMode { Single }

public static class SceneManager
{
    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
}
