/*
 * Supplies update scripts as text readers, by number or by enum key, with a settable
 * PreCommandText.
 */
using System.IO;
using System;

namespace Velletec.Library.DataAccess.DBUpdater
{
    public interface IDBUpdaterProvider
    {
        string PreCommandText { get; set; }
        TextReader GetScript(int scriptNumber);
        TextReader GetCustomScript(Enum key);
    }
}
