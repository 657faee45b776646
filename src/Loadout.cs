/*
 * Data model for loadouts and its binary form. A LoadoutEntry describes one item slot, and a
 * LoadoutDef is a named, owned list of entries. Both serialize to a ZPackage field by field, and
 * ToBase64 and FromBase64 wrap that as text. StoredLoadout pairs a definition with the items kept
 * for it.
 */
using System;
using System.Collections.Generic;

namespace GearHeim
{
    internal class LoadoutEntry
    {
        public string Prefab;
        public int Quality;
        public int Variant;
        public bool Equipped;
        public int HotbarX = -1;
        public int Target;
        public bool Stackable;

        /// <summary>
        /// Read must consume the fields in this exact order; changing one side without the other
        /// misreads everything after it.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            // A null prefab is written as an empty string, so it reads back as empty rather than
            // null.
            pkg.Write(Prefab ?? "");
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(Equipped);
            pkg.Write(HotbarX);
            pkg.Write(Target);
            pkg.Write(Stackable);
        }

        public static LoadoutEntry Read(ZPackage pkg)
        {
            return new LoadoutEntry
            {
                Prefab = pkg.ReadString(),
                Quality = pkg.ReadInt(),
                Variant = pkg.ReadInt(),
                Equipped = pkg.ReadBool(),
                HotbarX = pkg.ReadInt(),
                Target = pkg.ReadInt(),
                Stackable = pkg.ReadBool()
            };
        }
    }

    internal class LoadoutDef
    {
        public string Id;
        public string Name;
        public long Owner;
        public List<LoadoutEntry> Entries = new();

        /// <summary>
        /// Takes the first 12 of the 32 hex digits of a new GUID.
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Name);
            pkg.Write(Owner);
            // This count prefix tells Read how many entries follow.
            pkg.Write(Entries.Count);
            foreach (var e in Entries)
            {
                e.Write(pkg);
            }
        }

        public static LoadoutDef Read(ZPackage pkg)
        {
            var def = new LoadoutDef { Id = pkg.ReadString(), Name = pkg.ReadString(), Owner = pkg.ReadLong() };
            var n = pkg.ReadInt();
            for (var i = 0; i < n; i++)
            {
                def.Entries.Add(LoadoutEntry.Read(pkg));
            }
            return def;
        }

        public string ToBase64()
        {
            var pkg = new ZPackage();
            Write(pkg);
            return Convert.ToBase64String(pkg.GetArray());
        }

        public static LoadoutDef FromBase64(string s)
        {
            // Returns null for null or empty text and for anything that fails to decode or read,
            // logging a warning in the latter case.
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            try
            {
                return Read(new ZPackage(Convert.FromBase64String(s)));
            }
            catch (Exception e)
            {
                GearHeimPlugin.Log.LogWarning($"Could not read worn loadout: {e.Message}");
                return null;
            }
        }
    }

    internal class StoredLoadout
    {
        public LoadoutDef Def;
        public List<ItemDrop.ItemData> Items = new();
        public bool CheckedOut;
        /// <summary>
        /// Kept apart from Items because a defs-only read leaves Items empty but still counts them.
        /// </summary>
        public int ItemCount;
    }
}
