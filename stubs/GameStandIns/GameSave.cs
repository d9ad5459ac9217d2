// Stand-in for the game's loaded save: the save object reached through ManualSingleton<LoadedSave>,
// its SaveDateTime with the packed gameDate, and the people table in native memory laid out as the
// reader in src/ walks it for build 27.0.0. GameWorld is how the host loads, dates and unloads a
// save and fills the people.
using System.Runtime.InteropServices;
using SI.Core;
using SI.Save;

namespace SI.Save
{
    public class SaveDateTime : Il2CppSystem.Object
    {
        /// <summary>(year << 16) | day of the year, counted from 1.</summary>
        public uint gameDate { get; set; }
    }

    public class LoadedSave : Il2CppSystem.Object
    {
        public LoadedSave(IntPtr pointer) : base(pointer) { }

        public long saveId { get; set; }
        public SaveDateTime dateTime { get; set; }
    }
}

namespace GameStandIns
{
    public static unsafe class GameWorld
    {
        /// <summary>The build whose layout this world has (the default Application.version).</summary>
        public const string Build = "27.0.0";

        // Build 27.0.0: the save object holds at 0x48 the address of the people root; the root holds
        // at 0x80 the address of a list whose two words are the start and end of the person pointers;
        // a person holds its uid at 0x0C.
        private const int RootInSave = 0x48;
        private const int ListInRoot = 0x80;
        private const int UidInPerson = 0x0C;

        private static uint[] people = Array.Empty<uint>();

        /// <summary>Zero while no people are set.</summary>
        private static IntPtr root;

        public static void LoadSave(long id, DateOnly date)
        {
            var save = new LoadedSave(Alloc(0x100)) { saveId = id, dateTime = new SaveDateTime() };
            *(IntPtr*)(save.Pointer + RootInSave) = root;
            ManualSingleton<LoadedSave>.Instance = save;
            SetDate(date);
        }

        public static void SetDate(DateOnly date) =>
            ManualSingleton<LoadedSave>.Instance.dateTime.gameDate = (uint)(date.Year << 16 | date.DayOfYear);

        public static void UnloadSave() => ManualSingleton<LoadedSave>.Instance = null;

        /// <summary>Lays the people out anew; old blocks are never freed, as a reader may still walk them.</summary>
        public static void SetPeople(IReadOnlyList<uint> uids)
        {
            var pointers = Alloc(Math.Max(uids.Count, 1) * 8);
            var persons = Alloc(Math.Max(uids.Count, 1) * 0x10);
            for (int i = 0; i < uids.Count; i++)
            {
                *(uint*)(persons + i * 0x10 + UidInPerson) = uids[i];
                *(IntPtr*)(pointers + i * 8) = persons + i * 0x10;
            }
            var list = Alloc(16);
            *(IntPtr*)list = pointers;
            *(IntPtr*)(list + 8) = pointers + uids.Count * 8;
            var newRoot = Alloc(ListInRoot + 8);
            *(IntPtr*)(newRoot + ListInRoot) = list;

            people = uids.ToArray();
            root = newRoot;
            if (ManualSingleton<LoadedSave>.Instance is { } save)
                *(IntPtr*)(save.Pointer + RootInSave) = root;
        }

        public static uint? UidAtIndex(int index) => index >= 0 && index < people.Length ? people[index] : null;

        private static IntPtr Alloc(int size) => (IntPtr)NativeMemory.AllocZeroed((nuint)size);
    }
}
