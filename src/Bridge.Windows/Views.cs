/*
 * Display rows for decks and sent songs; a deck with no number gets a zero-width number column.
 */
using System.Windows.Media;

namespace Bridge.Windows;

public sealed record DeckView(string Number, string Title, string Details, string State,
	Brush StateBrush)
{
	public double NumberWidth => Number.Length > 0 ? 22 : 0;
}

public sealed record SentView(string Title, string When, string Label, Brush LabelBrush);
