/*
 * Exception that holds a list of game-data errors and folds their count and text into its message.
 */
using System;
using System.Collections.Generic;

namespace Drasatia.Data
{
    /// <summary>Spieldaten fehlen, sind unvollständig oder widersprüchlich.</summary>
    public sealed class ContentException : Exception
    {
        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// With two errors, the message is the count line followed by each error on its own line.
        /// </summary>
        public ContentException(IReadOnlyList<string> errors)
            : base($"{errors.Count} Fehler in den Spieldaten:\n" +
                   string.Join("\n", errors))
        {
            Errors = errors;
        }
    }
}
