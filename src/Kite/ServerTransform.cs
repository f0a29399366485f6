using System.Collections.Generic;
using UnityEngine;

namespace Kite
{
    /// <summary>
    /// The simulation's copy of a transform hierarchy (position and rotation, no scale). Each node
    /// keeps its local pose in a ring of 4 slots: FinishServerFrame writes slot serverWriteTo,
    /// and ClientUpdate copies slot clientReadFrom to the client transform bound by ClientStart.
    /// GameLogic advances both indices.
    /// </summary>
    public class ServerTransform : IPart<ServerTransform>
    {
        public static int serverWriteTo;
        public static int clientReadFrom;

        public string name;
        /// <summary>Parts the simulation never moves; the client keeps its own values for them.</summary>
        public bool readonlyPosition;
        public bool readonlyRotation;
        /// <summary>Every node below is fully readonly, so frames and updates skip the subtree.</summary>
        public bool readonlyChildren;

        /// <summary>The client transform this node drives, or null.</summary>
        public Transform transform;

        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private ServerTransform parentNode;
        private readonly List<ServerTransform> children = new List<ServerTransform>();
        private readonly Vector3[] posSlots = new Vector3[4];
        private readonly Quaternion[] rotSlots = new Quaternion[4];

        /// <summary>Setting the parent keeps the world pose, as Transform.parent does.</summary>
        public ServerTransform parent
        {
            get { return parentNode; }
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                if (parentNode != null) parentNode.children.Remove(this);
                parentNode = value;
                if (value != null) value.children.Add(this);
                SetPositionAndRotation(p, r);
            }
        }

        public int childCount { get { return children.Count; } }

        public ServerTransform GetChild(int index)
        {
            return children[index];
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }

        public Vector3 position
        {
            get { return parentNode == null ? localPos : parentNode.position + parentNode.rotation * localPos; }
            set { localPos = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * (value - parentNode.position); }
        }

        public Quaternion rotation
        {
            get { return parentNode == null ? localRot : parentNode.rotation * localRot; }
            set { localRot = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            localPos = position;
            localRot = rotation;
        }

        /// <summary>
        /// A copy of this node alone, without parent or children, whose local pose is this node's
        /// world pose; setting its parent to the copy of the old parent restores the local pose.
        /// </summary>
        public ServerTransform Clone()
        {
            var c = new ServerTransform
            {
                name = name,
                readonlyPosition = readonlyPosition,
                readonlyRotation = readonlyRotation,
                readonlyChildren = readonlyChildren,
                localPos = position,
                localRot = rotation,
            };
            posSlots.CopyTo(c.posSlots, 0);
            rotSlots.CopyTo(c.rotSlots, 0);
            return c;
        }

        /// <summary>True for a node, as a Transform tests true.</summary>
        public static implicit operator bool(ServerTransform t)
        {
            return t != null;
        }

        /// <summary>Parts sort by name, ordinal.</summary>
        public int Comparison(ServerTransform other)
        {
            return string.CompareOrdinal(name, other.name);
        }

        /// <summary>Fills every slot with the current pose, below this node too, so nothing is interpolated from old state.</summary>
        public void ServerStart()
        {
            for (int i = 0; i < 4; i++)
            {
                posSlots[i] = localPos;
                rotSlots[i] = localRot;
            }
            foreach (var c in children) c.ServerStart();
        }

        public void FinishServerFrame()
        {
            int slot = serverWriteTo & 3;
            posSlots[slot] = localPos;
            rotSlots[slot] = localRot;
            if (readonlyChildren) return;
            foreach (var c in children) c.FinishServerFrame();
        }

        /// <summary>
        /// Binds this node to root. With a model, the nodes below bind to the model's transforms of
        /// the same names (the model itself may carry a "(Clone)" suffix).
        /// </summary>
        public void ClientStart(Transform root, Transform model = null)
        {
            transform = root;
            if (model == null) return;
            foreach (var c in children) c.Bind(model);
        }

        private void Bind(Transform search)
        {
            transform = Find(search, name);
            Transform below = transform != null ? transform : search;
            foreach (var c in children) c.Bind(below);
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name || t.name == name + "(Clone)") return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = Find(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Stops driving the client transform, as when the part falls off.</summary>
        public void DropClient()
        {
            transform = null;
        }

        public void ClientUpdate()
        {
            if (transform != null)
            {
                int slot = clientReadFrom & 3;
                if (parentNode == null) transform.SetPositionAndRotation(posSlots[slot], rotSlots[slot]);
                else
                {
                    if (!readonlyPosition) transform.localPosition = posSlots[slot];
                    if (!readonlyRotation) transform.localRotation = rotSlots[slot];
                }
            }
            if (readonlyChildren) return;
            foreach (var c in children) c.ClientUpdate();
        }
    }
}
