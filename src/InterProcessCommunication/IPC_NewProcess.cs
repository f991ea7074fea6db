/*
 * Immutable records with value equality: one holds an acquisition id, the other pairs a request
 * with its contact info.
 */
namespace BotLab.Client.InterProcessCommunication;

public record AcquireInputFocusSuccess(
    string acquisitionId);

public record InterProcessRequestWithClientInfo(
    InstanceContactInfo contactInfo,
    InterProcessRequest request);
