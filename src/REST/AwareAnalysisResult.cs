/*
 * Holds three untyped values, Pose, Feature and Compliance, each readable and settable by any
 * caller.
 */
using System;

namespace Calbevex.BELVIZA.DevicePluginService.REST
{
    public class AwareAnalysisResult
    {
        public Object Pose { get; set; }
        public Object Feature { get; set; }
        public Object Compliance { get; set; }
    }
}
