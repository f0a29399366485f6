using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode]
public class FoamNode : MonoBehaviour
{
    [HideInInspector]
    public Foam owner;

    [System.Serializable]
    public class NodeProperties
    {
        public float offset;
        [Range(0, 1)]
        public float leftAlpha;
        [Range(1, 0)]
        public float rightAlpha;
        public float widthScale;

        public NodeProperties()
        {
            this.offset = 0;
            this.leftAlpha = 0f;
            this.rightAlpha = 0f;
            this.widthScale = 1f;
        }
    }

    public NodeProperties nodeProperties = new NodeProperties();
}
