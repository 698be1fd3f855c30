/* Stand-in for the game's event system (namespace evt): the event runner EV, the script reader EvReader
 * and the wait-listener interface. */
using System;
using System.Collections.Generic;
using XX;

namespace evt
{
    public interface IEventWaitListener { }
    public class EvReader : CsvReader { }
    public static class EV { }
}
