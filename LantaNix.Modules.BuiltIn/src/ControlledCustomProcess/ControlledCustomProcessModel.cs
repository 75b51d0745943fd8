/*
 * Holds the settings for a process whose start and stop can follow a webhook; a WebhookFrequency
 * of 30 is treated as unset.
 */
namespace LantaNix.Modules.BuiltIn.ControlledCustomProcess;

public sealed class ControlledCustomProcessModel
{
    public string ProcessingAppPath { get; set; } = "";

    public string ProcessingAppConfig { get; set; } = "";

    public string WebhookServer { get; set; } = "";

    public string WebhookTriggerParam { get; set; } = "";

    public int WebhookFrequency { get; set; } = 30;
}
