/*
 * Names three model phases: downloading, extracting, and done.
 */
namespace EasyVoice.Core.Models;

public enum ModelPhase { Downloading, Extracting, Done }
