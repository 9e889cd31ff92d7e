// Placeholder: the sky shader's art is not part of this source; the name and properties are what the code uses.
Shader "WeedGame/StylizedSky"
{
    Properties { _Zenith ("Zenith", Color) = (0,0,0,1) _Horizon ("Horizon", Color) = (0,0,0,1) _Ground ("Ground", Color) = (0,0,0,1) _SunDir ("Sun Dir", Vector) = (0,1,0,0) _SunColor ("Sun Color", Color) = (1,1,1,1) _CloudLit ("Cloud Lit", Color) = (1,1,1,1) _CloudShade ("Cloud Shade", Color) = (1,1,1,1) _Night ("Night", Float) = 0 _Overcast ("Overcast", Float) = 0 _CloudCover ("Cloud Cover", Float) = 0 }
    SubShader { Pass { } }
}
