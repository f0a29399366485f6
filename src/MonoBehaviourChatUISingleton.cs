/// <summary>
/// The scene singleton of the chat UI, reached as MonoBehaviourChatUISingleton&lt;T&gt;.instance;
/// it registers and is found like any MonoBehaviourSingleton&lt;T&gt;.
/// </summary>
public class MonoBehaviourChatUISingleton<T> : MonoBehaviourSingleton<T> where T : MonoBehaviourChatUISingleton<T>
{
}
