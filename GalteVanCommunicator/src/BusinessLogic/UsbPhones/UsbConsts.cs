/*
 * Exposes one fixed GUID; the getter builds a new value on each read.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public class UsbConsts
{
    public static Guid HidGuid => new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
}
