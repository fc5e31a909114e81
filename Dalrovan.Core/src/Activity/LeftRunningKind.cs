/*
 * Lists six kinds, DevServer through Notebook, numbered from zero in declared order.
 */
namespace Dalrovan.Core.Activity;

public enum LeftRunningKind { DevServer, BuildDaemon, Emulator, Container, Wsl, Notebook }
