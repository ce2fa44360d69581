/*
 * Turns a stream of terminal output characters into displayable text. Finished lines collect in
 * one builder. The line still being drawn lives in another builder with its own cursor, so
 * carriage returns and backspaces overwrite in place. Each character passes through a small state
 * machine that drops ANSI control and OS command sequences. That state persists between Append
 * calls, so a sequence split across chunks is still removed. A newline moves the current line into
 * the scrollback, which is then trimmed to whole lines; Text joins both builders.
 */
using System.Text;

namespace UnderFTP.Core.Services;

/// <summary>
/// Keeps a bounded scrollback that can contain complete terminal lines plus the
/// current line being redrawn by full-screen or prompt-editing programs.
/// </summary>
public sealed class TerminalOutputBuffer
{
    private const char Escape = '\x1b';
    private const char Bell = '\a';

    private readonly StringBuilder _lines = new();
    private readonly StringBuilder _current = new();
    /// <summary>
    /// Index in _current where the next printable character goes; it can be below _current.Length
    /// after \r or \b, and writes there overwrite.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Kept across Append calls so an escape sequence split between chunks is still consumed.
    /// </summary>
    private EscapeState _escapeState;

    public TerminalOutputBuffer(int maxCharacters = 200_000)
    {
        if (maxCharacters < 256)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCharacters), "The scrollback limit must allow at least 256 characters.");
        }

        MaxCharacters = maxCharacters;
    }

    public int MaxCharacters { get; }
    public bool IsEmpty => _lines.Length == 0 && _current.Length == 0;

    public string Text
    {
        get
        {
            // With no partial line, the committed text is returned without building a combined
            // copy.
            if (_current.Length == 0)
            {
                return _lines.ToString();
            }

            var builder = new StringBuilder(_lines.Length + _current.Length);
            builder.Append(_lines);
            builder.Append(_current);
            return builder.ToString();
        }
    }

    public void Append(string? chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return;
        }

        foreach (var character in chunk)
        {
            Advance(character);
        }
    }

    public void AppendLine(string? text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            Append(text);
        }

        // The newline goes through Advance, so if an escape sequence is still open it is swallowed
        // by that sequence instead of ending the line.
        Advance('\n');
    }

    public void Clear()
    {
        _lines.Clear();
        _current.Clear();
        _cursor = 0;
        // Resetting this stops a sequence left unfinished before Clear from eating the next
        // output.
        _escapeState = EscapeState.None;
    }

    private void Advance(char character)
    {
        switch (_escapeState)
        {
            case EscapeState.Escape:
                // After ESC, '[' opens a control sequence and ']' an OS command string; any other
                // character ends a two-character escape and is dropped.
                _escapeState = character switch
                {
                    '[' => EscapeState.ControlSequence,
                    ']' => EscapeState.OperatingSystemCommand,
                    _ => EscapeState.None
                };
                return;

            case EscapeState.ControlSequence:
                // Parameters run until a final character in '@'..'~'; for ESC [ 3 1 m the sequence
                // ends at 'm'. Colours and cursor moves are discarded, not applied.
                if (character is >= '@' and <= '~')
                {
                    _escapeState = EscapeState.None;
                }
                return;

            case EscapeState.OperatingSystemCommand:
                // An OS command string ends at BEL, or at ESC followed by a backslash.
                if (character == Bell)
                {
                    _escapeState = EscapeState.None;
                }
                else if (character == Escape)
                {
                    _escapeState = EscapeState.OperatingSystemCommandEscape;
                }
                return;

            case EscapeState.OperatingSystemCommandEscape:
                // An ESC inside the string that is not followed by '\\' returns to the string
                // state, and the character after it is consumed as string content.
                _escapeState = character == '\\' ? EscapeState.None : EscapeState.OperatingSystemCommand;
                return;
        }

        switch (character)
        {
            case Escape:
                _escapeState = EscapeState.Escape;
                return;

            case '\n':
                CommitLine();
                return;

            case '\r':
                // Only the cursor moves; the old text stays until it is overwritten, so "abc\rX"
                // shows "Xbc".
                _cursor = 0;
                return;

            case '\b':
                // Backspace moves left without erasing; the next printable character overwrites
                // the one there.
                if (_cursor > 0)
                {
                    _cursor--;
                }
                return;

            case '\t':
                // Expands to four spaces at the cursor, not to the next tab stop.
                Write("    ");
                return;

            case Bell:
                return;
        }

        // Remaining control characters below space and DEL are dropped; every other character,
        // including non-ASCII, is written.
        if (character >= ' ' && character != '\x7f')
        {
            Write(character.ToString());
        }
    }

    private void Write(string text)
    {
        foreach (var character in text)
        {
            if (_cursor < _current.Length)
            {
                _current[_cursor] = character;
            }
            else
            {
                _current.Append(character);
            }

            _cursor++;
        }

        // A single unterminated line longer than the limit loses its oldest characters. Example:
        // limit 256, length 260, so 4 are removed and the cursor moves back by 4.
        if (_current.Length <= MaxCharacters)
        {
            return;
        }

        var removed = _current.Length - MaxCharacters;
        _current.Remove(0, removed);
        _cursor = Math.Max(0, _cursor - removed);
    }

    private void CommitLine()
    {
        _lines.Append(_current);
        _lines.Append('\n');
        _current.Clear();
        _cursor = 0;
        // Scrollback is trimmed only when a line is committed, so Text can be up to about twice
        // MaxCharacters while a long current line is being drawn.
        TrimScrollback();
    }

    private void TrimScrollback()
    {
        if (_lines.Length <= MaxCharacters)
        {
            return;
        }

        // Starts at the first character that must go, then cuts after the next newline so the kept
        // text begins on a whole line. Since _lines always ends with '\n', a newline is always
        // found. Example: limit 256, length 300, scan from 44; a newline at 50 removes 51
        // characters.
        var startIndex = _lines.Length - MaxCharacters;
        for (var scan = startIndex; scan < _lines.Length; scan++)
        {
            if (_lines[scan] == '\n')
            {
                startIndex = scan + 1;
                break;
            }
        }

        if (startIndex > _lines.Length)
        {
            startIndex = _lines.Length;
        }

        _lines.Remove(0, startIndex);
    }

    /// <summary>
    /// Escape follows a lone ESC, ControlSequence is inside ESC [, OperatingSystemCommand is inside
    /// ESC ], and OperatingSystemCommandEscape follows an ESC within that string.
    /// </summary>
    private enum EscapeState
    {
        None,
        Escape,
        ControlSequence,
        OperatingSystemCommand,
        OperatingSystemCommandEscape
    }
}
