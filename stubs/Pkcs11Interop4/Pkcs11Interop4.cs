// Stand-in for the Net.Pkcs11Interop 4.x high-level API (Pkcs11, Slot, SlotInfo, TokenInfo, Session,
// ObjectHandle, ObjectAttribute) that PrivoRio.Token.Pkcs11CryptoToken calls; only those members.
// Each call hands on to the served NuGet Pkcs11Interop 5.3.0 (its enums CKA, CKO, AppType, SlotsType,
// SessionType in Net.Pkcs11Interop.Common are used as they are).
using System;
using System.Collections.Generic;
using System.IO;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library _library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            // Windows' LoadLibrary also finds a bare file name in the working folder; dlopen does not
            if (Path.GetFileName(libraryPath) == libraryPath && File.Exists(libraryPath))
                libraryPath = Path.GetFullPath(libraryPath);
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, appType);
        }

        public ILibraryInfo GetInfo() => _library.GetInfo();

        public List<Slot> GetSlotList(SlotsType slotsType) => _library.GetSlotList(slotsType).ConvertAll(s => new Slot(s));

        public void Dispose() => _library.Dispose();
    }

    public class Slot
    {
        private readonly ISlot _slot;
        internal Slot(ISlot slot) { _slot = slot; }

        public SlotInfo GetSlotInfo() => new SlotInfo(_slot.GetSlotInfo());

        public TokenInfo GetTokenInfo() => new TokenInfo(_slot.GetTokenInfo());

        public Session OpenSession(SessionType sessionType) => new Session(_slot.OpenSession(sessionType));
    }

    public class SlotInfo
    {
        private readonly ISlotInfo _info;
        internal SlotInfo(ISlotInfo info) { _info = info; }

        public ulong SlotId => _info.SlotId;

        public ISlotFlags SlotFlags => _info.SlotFlags;
    }

    public class TokenInfo
    {
        private readonly ITokenInfo _info;
        internal TokenInfo(ITokenInfo info) { _info = info; }

        public ulong SlotId => _info.SlotId;
    }

    public class ObjectHandle
    {
        internal readonly IObjectHandle Handle;
        internal ObjectHandle(IObjectHandle handle) { Handle = handle; }
    }

    public class ObjectAttribute
    {
        internal readonly IObjectAttribute Attribute;
        internal ObjectAttribute(IObjectAttribute attribute) { Attribute = attribute; }

        public ObjectAttribute(CKA type, CKO value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, bool value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public byte[] GetValueAsByteArray() => Attribute.GetValueAsByteArray();

        internal static List<IObjectAttribute> Unwrap(List<ObjectAttribute> attributes) => attributes.ConvertAll(a => a.Attribute);
    }

    public class Session : IDisposable
    {
        private readonly ISession _session;
        internal Session(ISession session) { _session = session; }

        public void FindObjectsInit(List<ObjectAttribute> attributes) => _session.FindObjectsInit(ObjectAttribute.Unwrap(attributes));

        public List<ObjectHandle> FindObjects(int objectCount) => _session.FindObjects(objectCount).ConvertAll(h => new ObjectHandle(h));

        public void FindObjectsFinal() => _session.FindObjectsFinal();

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<CKA> attributes) =>
            _session.GetAttributeValue(objectHandle.Handle, attributes).ConvertAll(a => new ObjectAttribute(a));

        public void CloseSession() => _session.CloseSession();

        public void Dispose() => _session.Dispose();
    }
}
