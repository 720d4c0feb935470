/*
 * Simulates a water surface as a row of columns spaced Spacing apart, each with a height and a
 * vertical velocity. Follow scrolls the row in whole columns to keep it centred on a point,
 * Impulse adds velocity in a Gaussian bump, and Step advances springs at a fixed 120 Hz substep.
 * Height and Velocity read the row back by world x.
 */
using System;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // A strip of spring columns along the water surface that follows a
    // centre point and carries ripples, stepped at a fixed rate.
    internal sealed class AquaWaves
    {
        public const float Spacing=0.25f;
        private const float Speed=9f;
        private const float Spring=5f;
        private const float Damping=1.6f;
        private const float MaxH=2.2f;
        private const float SubStep=1f/120f;

        private readonly int n;
        private float[] h;
        private float[] v;
        private float[] tmp;
        private int origin;
        private float acc;
        internal static float DebugImpulse;

        public AquaWaves(float width)
        {
            // The two extra columns are the ends, which Step never integrates but copies from
            // their neighbours; width 10 gives 42 columns.
            n=Mathf.CeilToInt(width/Spacing)+2;
            h=new float[n];
            v=new float[n];
            tmp=new float[n];
        }

        public float X0 { get { return origin*Spacing; } }
        public float Width { get { return (n-1)*Spacing; } }

        // Shifts the strip so it stays centred on centerX; columns that
        // scroll in start flat.
        public void Follow(float centerX)
        {
            // start and origin are both column indices on the world grid, so shift counts whole
            // columns scrolled, with the sign giving the direction.
            var start=Mathf.FloorToInt((centerX-Width*0.5f)/Spacing);
            var shift=start-origin;
            if(shift==0) return;
            if(Mathf.Abs(shift)>=n)
            {
                Array.Clear(h,0,n);
                Array.Clear(v,0,n);
            }
            else if(shift>0)
            {
                Array.Copy(h,shift,h,0,n-shift);
                Array.Copy(v,shift,v,0,n-shift);
                Array.Clear(h,n-shift,shift);
                Array.Clear(v,n-shift,shift);
            }
            else
            {
                var back=-shift;
                Array.Copy(h,0,h,back,n-back);
                Array.Copy(v,0,v,back,n-back);
                Array.Clear(h,0,back);
                Array.Clear(v,0,back);
            }
            origin=start;
        }

        public void Impulse(float x,float strength,float radius)
        {
            DebugImpulse+=Mathf.Abs(strength);
            radius=Mathf.Max(radius,Spacing);
            var centre=Mathf.RoundToInt((x-X0)/Spacing);
            // At reach columns the Gaussian exponent is about MaxH squared, so the bump is under
            // 1% there. The loop skips both end columns because Step overwrites them.
            var reach=Mathf.CeilToInt(radius*MaxH/Spacing);
            var last=Mathf.Min(n-2,centre+reach);
            for(var i=Mathf.Max(1,centre-reach);i<=last;i++)
            {
                var d=(i-centre)*Spacing/radius;
                v[i]+=strength*Mathf.Exp(-d*d);
            }
        }

        public void Step(float dt)
        {
            // Capping dt at 0.05 limits a call to six substeps; leftover time stays in acc.
            acc+=Mathf.Min(dt,0.05f);
            // 9² / 0.25² gives 1296.
            var stiffness=Speed*Speed/(Spacing*Spacing);
            while(acc>=SubStep)
            {
                acc-=SubStep;
                for(var i=1;i<n-1;i++)
                {
                    var curve=h[i-1]+h[i+1]-2f*h[i];
                    v[i]+=(stiffness*curve-Spring*h[i]-Damping*v[i])*SubStep;
                }
                // Heights use the velocities just updated, so velocity then position is the
                // required order.
                for(var i=1;i<n-1;i++)
                {
                    var next=h[i]+v[i]*SubStep;
                    tmp[i]=next>MaxH?MaxH:next<-MaxH?-MaxH:next;
                }
                var swap=h; h=tmp; tmp=swap;
                // Copying neighbours makes the ends flat, free edges rather than fixed walls.
                h[0]=h[1];
                h[n-1]=h[n-2];
            }
        }

        public float Height(float x)
        {
            var at=(x-X0)/Spacing;
            var i=Mathf.FloorToInt(at);
            // Needs i+1, so the last column is excluded; outside the row the water is flat.
            if(i<0||i>=n-1) return 0f;
            var t=at-i;
            return h[i]+(h[i+1]-h[i])*t;
        }

        public float Velocity(float x)
        {
            var i=Mathf.RoundToInt((x-X0)/Spacing);
            if(i>=0&&i<n) return v[i];
            return 0f;
        }

        public float MaxAbs()
        {
            var max=0f;
            for(var i=0;i<n;i++) max=Mathf.Max(max,Mathf.Abs(h[i]));
            return max;
        }
    }
}
