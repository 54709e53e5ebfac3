// Stand-in for Unity's input, web request and collections modules: what the plug-in calls of them.

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Button }

    public class InputAction(string name, InputActionType type, string binding)
    {
        // The binding path of the control that the host presses in this frame.
        public static string pressed;
        private bool enabled;
        public void Enable() => enabled = true;
        public bool WasPressedThisFrame() => enabled && pressed == binding;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError }
        internal string path;
        public bool isDone;
        public Result result;
        public string error => "cannot read " + path;
        public void SendWebRequest() => (isDone, result) = (true, File.Exists(path) ? Result.Success : Result.ConnectionError);
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia { public static UnityWebRequest GetAudioClip(string uri, AudioType type) => new() { path = new Uri(uri).LocalPath }; }
    public static class DownloadHandlerAudioClip { public static AudioClip GetContent(UnityWebRequest request) => new() { name = Path.GetFileName(request.path) }; }
}

namespace Unity.Collections { public enum Allocator { Temp } }
