/*
 * draderex_core.dll - the product's native DSP core, called by App.Audio.Pipeline (cdecl).
 *
 *   double  draderex_const(int32_t index)
 *   void    draderex_downmix(const float* interleaved, int32_t frames, int32_t channels, float* mono)
 *   int32_t draderex_pipeline_go(const float* in, int32_t n, float* outA, float* outB, int32_t outCap, double dcOffset)
 *   void    draderex_bt8(const float* front, const float* rear, const float* liveLeft, const float* liveRight,
 *                        float* out8, int32_t frames)
 */
#include <math.h>
#include <stddef.h>
#include <stdint.h>

#if defined(_WIN32)
#define DRADEREX_API __declspec(dllexport)
#else
#define DRADEREX_API __attribute__((visibility("default")))
#endif

/* Parameters the managed side mirrors; Pipeline.Initialize refuses a core whose values differ. */
static const double kConstants[10] = {
    44100.0, /* 0: compatible sample rate of the Douyin relay                     */
    1024.0,  /* 1: queue margin in frames of the live provider                    */
    0.095,   /* 2: DC offset (bias) of the saturation stage in draderex_pipeline_go */
    8.0,     /* 3: channels written by draderex_bt8                               */
    0.05,    /* 4: silence floor / minimum output gain of the effect chain         */
    0.45,    /* 5: weight of channels 0/1 when ChannelMapper folds 8 -> 2          */
    0.98,    /* 6: output ceiling                                                  */
    0.85,    /* 7: minimum drive of the effect chain                              */
    0.0,     /* 8: silence                                                         */
    2.0      /* 9: channel count of the stereo downmix                             */
};

enum
{
    PIPELINE_OK = 0,
    PIPELINE_NULL_BUFFER = 1,
    PIPELINE_NEGATIVE_LENGTH = 2,
    PIPELINE_OUTPUT_TOO_SMALL = 3,
    PIPELINE_BAD_OFFSET = 4
};

static float finite_or_zero(float value)
{
    return isfinite(value) ? value : 0.0f;
}

static float clamp_to(double value, double limit)
{
    if (!isfinite(value))
        return 0.0f;
    if (value > limit)
        return (float)limit;
    if (value < -limit)
        return (float)-limit;
    return (float)value;
}

/* Parameter `index` (0..9); NaN outside the table. */
DRADEREX_API double draderex_const(int32_t index)
{
    if (index < 0 || index >= (int32_t)(sizeof kConstants / sizeof kConstants[0]))
        return NAN;
    return kConstants[index];
}

/* mono[f] = mean of the `channels` samples of frame f; non-finite samples count as 0, result clamped to [-1, 1]. */
DRADEREX_API void draderex_downmix(const float* interleaved, int32_t frames, int32_t channels, float* mono)
{
    if (interleaved == NULL || mono == NULL || frames <= 0)
        return;
    for (int32_t frame = 0; frame < frames; frame++)
    {
        double sum = 0.0;
        for (int32_t channel = 0; channel < channels; channel++)
            sum += finite_or_zero(interleaved[(size_t)frame * (size_t)channels + (size_t)channel]);
        mono[frame] = channels > 0 ? clamp_to(sum / channels, 1.0) : 0.0f;
    }
}

/*
 * Asymmetric soft saturation of a mono block into a front / rear pair:
 *   outA[i] = tanh(in[i] + dcOffset) - tanh(dcOffset)   (0 stays 0), limited to the output ceiling,
 *   outB[i] = -outA[i]                                   (the phase-inverted rear bus).
 * Returns 0, or an error code: 1 null buffer, 2 negative length, 3 output capacity below n, 4 non-finite offset.
 */
DRADEREX_API int32_t draderex_pipeline_go(const float* in, int32_t n, float* outA, float* outB, int32_t outCap, double dcOffset)
{
    if (in == NULL || outA == NULL || outB == NULL)
        return PIPELINE_NULL_BUFFER;
    if (n < 0)
        return PIPELINE_NEGATIVE_LENGTH;
    if (outCap < n)
        return PIPELINE_OUTPUT_TOO_SMALL;
    if (!isfinite(dcOffset))
        return PIPELINE_BAD_OFFSET;

    const double bias = tanh(dcOffset);
    for (int32_t i = 0; i < n; i++)
    {
        float value = clamp_to(tanh((double)finite_or_zero(in[i]) + dcOffset) - bias, kConstants[6]);
        outA[i] = value;
        outB[i] = -value;
    }
    return PIPELINE_OK;
}

/*
 * Interleaves four mono blocks into 8 channels (out8 holds 8 * frames floats):
 *   ch0 = liveLeft, ch1 = liveRight (the live-audio / BGM pair, folded in at 0.45 by ChannelMapper),
 *   ch2 = front,    ch3 = rear      (the processed voice: left and phase-inverted right),
 *   ch4..ch7 = 0.
 */
DRADEREX_API void draderex_bt8(const float* front, const float* rear, const float* liveLeft, const float* liveRight,
                               float* out8, int32_t frames)
{
    if (front == NULL || rear == NULL || liveLeft == NULL || liveRight == NULL || out8 == NULL)
        return;
    for (int32_t frame = 0; frame < frames; frame++)
    {
        float* out = out8 + (size_t)frame * 8;
        out[0] = finite_or_zero(liveLeft[frame]);
        out[1] = finite_or_zero(liveRight[frame]);
        out[2] = finite_or_zero(front[frame]);
        out[3] = finite_or_zero(rear[frame]);
        for (int channel = 4; channel < 8; channel++)
            out[channel] = 0.0f;
    }
}
