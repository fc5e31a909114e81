/*
 * Defines the moods an empty-state display can take.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalrovan.App.Controls;

public enum EmptyMood { Neutral, Success, Attention }
