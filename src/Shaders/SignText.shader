// Placeholder: the sign text shader's art is not part of this source; the name and properties are what the code uses.
Shader "WeedGame/SignText"
{
    Properties { _MainTex ("Font Texture", 2D) = "white" {} _Color ("Color", Color) = (1,1,1,1) }
    SubShader { Pass { } }
}
