/*
 * An edit-mode singleton component with no members of its own; ExecuteInEditMode also runs its
 * Unity callbacks in the editor.
 */
using UnityEngine;

[ExecuteInEditMode]
public class EditorLogic : MonoBehaviourSingletonEditMode<EditorLogic>{
}
