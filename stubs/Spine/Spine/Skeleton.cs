// Stand-in of Spine's Skeleton: a posable instance of a SkeletonData.
using System;

namespace Spine
{
    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data;
            foreach (var boneData in data.Bones)
            {
                Bone parent = boneData.Parent == null ? null : Bones.Items[boneData.Parent.Index];
                Bones.Add(new Bone(boneData, this, parent));
            }
            foreach (var slotData in data.Slots)
            {
                var slot = new Slot(slotData, Bones.Items[slotData.BoneData.Index]);
                Slots.Add(slot);
                DrawOrder.Add(slot);
            }
            // Spine's constructor leaves Skin null and computes no world transform; this stub sets
            // the default skin and poses the bones here.
            Skin = data.DefaultSkin;
            UpdateWorldTransform();
        }

        public SkeletonData Data { get; }
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
        public ExposedList<Slot> DrawOrder { get; } = new ExposedList<Slot>();
        public Skin Skin { get; private set; }
        public Bone RootBone => Bones.Count > 0 ? Bones.Items[0] : null;
        public float A { get; set; } = 1f;

        public Bone FindBone(string boneName)
        {
            foreach (var bone in Bones)
            {
                if (bone.Data.Name == boneName) return bone;
            }
            return null;
        }

        public Slot FindSlot(string slotName)
        {
            foreach (var slot in Slots)
            {
                if (slot.Data.Name == slotName) return slot;
            }
            return null;
        }

        public void SetSkin(Skin newSkin)
        {
            // Unlike Spine, no attachments from the skin are put on the slots; the skin is only
            // stored.
            Skin = newSkin;
        }

        public void SetSkin(string skinName)
        {
            var skin = Data.FindSkin(skinName);
            if (skin == null) throw new ArgumentException("Skin not found: " + skinName, nameof(skinName));
            SetSkin(skin);
        }

        public void SetToSetupPose()
        {
            foreach (var bone in Bones) bone.SetToSetupPose();
            SetSlotsToSetupPose();
        }

        public void SetSlotsToSetupPose()
        {
            DrawOrder.Clear();
            foreach (var slot in Slots)
            {
                slot.SetToSetupPose();
                DrawOrder.Add(slot);
            }
        }

        public void UpdateWorldTransform()
        {
            // Bones go in data order with no constraints; Spine instead walks its update cache.
            foreach (var bone in Bones) bone.UpdateWorldTransform();
        }

        // The box around every visible region and mesh; all zero when nothing is visible.
        public void GetBounds(out float x, out float y, out float width, out float height, ref float[] vertexBuffer)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            vertexBuffer ??= new float[8];
            foreach (var slot in DrawOrder)
            {
                int length;
                if (slot.Attachment is RegionAttachment region)
                {
                    length = 8;
                    if (vertexBuffer.Length < length) vertexBuffer = new float[length];
                    region.ComputeWorldVertices(slot.Bone, vertexBuffer, 0, 2);
                }
                else if (slot.Attachment is MeshAttachment mesh)
                {
                    length = mesh.WorldVerticesLength;
                    if (vertexBuffer.Length < length) vertexBuffer = new float[length];
                    mesh.ComputeWorldVertices(slot, 0, length, vertexBuffer, 0, 2);
                }
                else
                {
                    continue;
                }
                for (int i = 0; i < length; i += 2)
                {
                    minX = Math.Min(minX, vertexBuffer[i]);
                    minY = Math.Min(minY, vertexBuffer[i + 1]);
                    maxX = Math.Max(maxX, vertexBuffer[i]);
                    maxY = Math.Max(maxY, vertexBuffer[i + 1]);
                }
            }
            if (maxX < minX)
            {
                // Spine gives the extreme starting values here instead of zeros.
                x = y = width = height = 0f;
                return;
            }
            x = minX;
            y = minY;
            width = maxX - minX;
            height = maxY - minY;
        }
    }
}
