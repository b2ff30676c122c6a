/*
 * Two kinds of workflow: transcription and text improvement.
 */
namespace FlowText.Win;

public enum WorkflowKind
{
    Transcription,
    TextImprover
}
