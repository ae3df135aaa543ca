/*
 * Three token storage choices; LocalStorage, as member zero, is the default value.
 */
using System;

namespace MelnoLia.Auth.Extensions;

public enum TokenStorageType
{
    LocalStorage,
    SessionStorage,
    Memory
}
