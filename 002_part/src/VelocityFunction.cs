/*
 * Plain holder of a location and a list of (time, velocity) pairs; only the constructor allocates
 * the list, so a default instance has it null.
 */
using Autofac.Core;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows.Media.Converters;
using MathNet.Numerics.LinearAlgebra;

public struct VelocityFunction
{
    public double x;
    public double y;
    public List<(double time, double velocity)> time_velocity_list;

    public VelocityFunction(double x_pos, double y_pos)
    {
        x = x_pos;
        y = y_pos;
        time_velocity_list = new List<(double time, double velocity)>();
    }
}
