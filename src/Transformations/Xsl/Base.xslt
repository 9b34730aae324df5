<?xml version="1.0" encoding="utf-8"?>
<!--
  Shared by OutboundBase.xslt and InboundBase.xslt, which import it. The b: functions are
  Context members, so they work with the OutboundContext and the InboundContext alike.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:b="http://schemas.elnerex.com/Denali/Base/2006"
                exclude-result-prefixes="b">

  <!-- Base64 of the map's root id; "" while the model is initialized from a map file. -->
  <xsl:param name="b:RootId"/>

  <!-- An element no template takes aborts the transform. -->
  <xsl:template match="*">
    <xsl:value-of select="b:Exception(concat('Unexpected element: ', name()))"/>
  </xsl:template>

  <!-- Aborts the transform unless the model holds the object $id. -->
  <xsl:template name="b:RequireObject">
    <xsl:param name="id" select="string(@OId)"/>
    <xsl:if test="not(b:ObjectExists($id))">
      <xsl:value-of select="b:Exception(concat('Unknown object: ', $id))"/>
    </xsl:if>
  </xsl:template>

</xsl:stylesheet>
